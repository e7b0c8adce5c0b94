using System.Collections.Generic;

namespace Com.ZalnoVel.Model.Persistent
{
    /// <summary>
    /// Reply of an order or an order query; the client fills Chpaters from "data.entry".
    /// </summary>
    public class Order
    {
        /// <summary>What the order cost; 0 or less means nothing was bought.</summary>
        public int PaidPrice { get; set; }

        public ICollection<OrderChapter> Chpaters { get; set; }
    }

    /// <summary>
    /// A chapter of an order. Locally IsOrdered 0 (ChapterOrderStatus.Default) means bought.
    /// </summary>
    public class OrderChapter
    {
        public int ChapterId { get; set; }

        public int IsOrdered { get; set; }

        public int Price { get; set; }

        public int Status { get; set; }
    }

    /// <summary>
    /// A VIP chapter's order state for one device (BookGetVipchapterInfo).
    /// </summary>
    public class UserVipChapterInfo
    {
        public int ChapterId { get; set; }

        /// <summary>ChapterOrderStatus.Orderd when the device's user bought it.</summary>
        public int IsOrdered { get; set; }

        public int Price { get; set; }
    }

    public enum ChapterOrderStatus
    {
        Default = 0,
        Orderd = 1
    }

    public enum ChapterStatus
    {
        /// <summary>A VIP chapter not bought yet.</summary>
        Show = 1
    }
}
