/*
 * Tests how BookShelfService groups user u1's books in ZoomInCS: a "最近" group of recently read
 * books comes first, followed by one group per initial letter. PutOnShelf stores a book and then
 * sets LastReadTime on its UserBook row, and Names reads a group's book names in order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.DataModel;
using Com.ZalnoVel.Service;
using Com.ZalnoVel.Service.Database;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class ShelfTests
    {
        /// <summary>
        /// LastReadTime is written after UpdateUserBook, so the stored row carries the given time;
        /// when none is given it is DateTime's default.
        /// </summary>
        private static void PutOnShelf(int bookId, string name, DateTime lastRead = default)
        {
            DBService.UpdateUserBook("u1", new Book { RpID = 1, BookId = bookId, Name = name });
            UserBook ub = DBService.UserUBook("u1", 1, bookId);
            ub.LastReadTime = lastRead;
            DBUtils.Update(ub);
        }

        private static string[] Names(GroupList<BookData> group) => group.Cast<BookData>().Select(b => b.BookName).ToArray();

        /// <summary>ReloadDB(true): "最近" (the 8 latest read, newest first) at index 0, then one group per letter in order.</summary>
        [Fact]
        public async Task FullReloadPutsRecentFirstThenLetterGroups()
        {
            await TestEnv.FreshAsync();
            ApiPoolData.Instance.UserID = "u1";
            // Each book is read one hour after the one before it. The assertions put "9 lives"
            // under "#" and the Chinese title under "S".
            string[] names = { "Zebra", "山居笔记", "apple", "Bee", "Cat", "Dog", "Egg", "Fox", "9 lives" };
            for (int i = 0; i < names.Length; i++)
            {
                PutOnShelf(i + 1, names[i], new DateTime(2024, 1, 1).AddHours(i));
            }
            var shelf = BookShelfService.Instance;
            shelf.SetUserId("u1");
            await shelf.ReloadDB(true);

            Assert.Equal(new[] { "最近", "#", "A", "B", "C", "D", "E", "F", "S", "Z" }, shelf.ZoomInCS.Select(g => g.Key));
            // Newest first and capped at 8: the reversed list without its last name, so "9 lives"
            // leads and "Zebra", read earliest, is left out.
            Assert.Equal(names.Reverse().Take(8), Names(shelf.ZoomInCS[0]));
            // Index 2 is "A" because "#" sits at index 1; lowercase "apple" is grouped under "A".
            Assert.Equal(new[] { "apple" }, Names(shelf.ZoomInCS[2]));
        }

        /// <summary>ReloadDB() adds new books through AddBook: a new letter group goes in order after "最近", a known letter joins its group.</summary>
        [Fact]
        public async Task ReloadInsertsNewLetterGroupsInOrder()
        {
            await TestEnv.FreshAsync();
            ApiPoolData.Instance.UserID = "u1";
            PutOnShelf(1, "Bee");
            PutOnShelf(2, "Dog");
            var shelf = BookShelfService.Instance;
            shelf.SetUserId("u1");
            await shelf.ReloadDB(true);
            Assert.Equal(new[] { "最近", "B", "D" }, shelf.ZoomInCS.Select(g => g.Key));

            PutOnShelf(3, "Cat");
            PutOnShelf(4, "Ant");
            PutOnShelf(5, "Zoo");
            PutOnShelf(6, "Bob");
            // A partial reload puts "A" before "B", "C" between "B" and "D", and "Z" at the end.
            // "Bob" joins the existing "B" group after "Bee".
            await shelf.ReloadDB();
            Assert.Equal(new[] { "最近", "A", "B", "C", "D", "Z" }, shelf.ZoomInCS.Select(g => g.Key));
            Assert.Equal(new[] { "Bee", "Bob" }, Names(shelf.ZoomInCS[2]));
            // With only 6 books, all of them fit in the recent group.
            Assert.Equal(6, shelf.ZoomInCS[0].Count);
        }
    }
}
