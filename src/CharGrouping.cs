namespace Com.ZalnoVel.Service
{
    /// <summary>
    /// One shelf group: the group's key (a first letter) and its items.
    /// </summary>
    public class CharGrouping<TKey, TItems>
    {
        public CharGrouping(TKey key, TItems items)
        {
            GroupName = key;
            Items = items;
        }

        public TKey GroupName { get; private set; }

        public TItems Items { get; private set; }
    }
}
