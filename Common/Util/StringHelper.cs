using System.Resources;
using System.Text;

namespace Com.ZalnoVel.Common.Util
{
    public static class StringHelper
    {
        private static readonly ResourceManager _Strings =
            new ResourceManager("Com.ZalnoVel.Common.Strings", typeof(StringHelper).Assembly);

        // First GB2312 code ((high byte << 8) | low byte) of each initial in the first-level
        // (pinyin-ordered) block B0A1-D7F9; no syllable starts with I, U or V.
        private static readonly int[] _Bounds =
        {
            0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8,
            0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1
        };
        private const string _Initials = "ABCDEFGHJKLMNOPQRSTWXYZ";

        private static readonly Encoding _Gb2312 = GetGb2312();

        /// <summary>The text of a strings-resource id; null for an unknown id.</summary>
        public static string GetStringByID(string id)
        {
            return string.IsNullOrEmpty(id) ? null : _Strings.GetString(id);
        }

        /// <summary>
        /// Shelf group letter of a name: A-Z for a Latin first letter, the pinyin initial of a
        /// first-level GB2312 Chinese character, '#' for anything else.
        /// </summary>
        public static char GetFirstCharLetter(string name)
        {
            if (string.IsNullOrEmpty(name))
                return '#';
            char c = name[0];
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                return char.ToUpperInvariant(c);
            byte[] bytes = _Gb2312.GetBytes(new[] { c });
            int code = bytes.Length == 2 ? (bytes[0] << 8) | bytes[1] : 0;
            if (code < 0xB0A1 || code > 0xD7F9)
                return '#';
            int i = _Bounds.Length - 1;
            while (code < _Bounds[i])
                i--;
            return _Initials[i];
        }

        private static Encoding GetGb2312()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding("gb2312");
        }
    }
}
