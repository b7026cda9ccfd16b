/*
 * Checks the clipboard history's rules on a fresh DataManager in each test. The newest text is
 * current, earlier ones are listed newest first, empty text and a repeat of the current text are
 * ignored, and the list is capped.
 */
using System.Linq;
using Xunit;

namespace SyvoRix.VS10X.SuperCopyPaste.Tests
{
    public class DataManagerTests
    {
        [Fact]
        public void CopiesKeepTheLatestCurrentAndEarlierOnesNewestFirst()
        {
            DataManager dataManager = new DataManager();

            dataManager.AddItem("A");
            dataManager.AddItem("B");
            dataManager.AddItem("C");

            Assert.Equal("C", dataManager.CurrentBuffer);
            // Keys number the history from 1 in listed order, so B, the newest text before C, gets
            // 1.
            Assert.Equal(new[] { 1, 2 }, dataManager.Items.Select(item => item.Key));
            Assert.Equal(new[] { "B", "A" }, dataManager.Items.Select(item => item.Text));
        }

        [Fact]
        public void EmptyTextAndARepeatOfTheCurrentChangeNothing()
        {
            DataManager dataManager = new DataManager();
            dataManager.AddItem("A");
            dataManager.AddItem("B");

            dataManager.AddItem("");
            dataManager.AddItem("B");

            Assert.Equal("B", dataManager.CurrentBuffer);
            Assert.Equal(new[] { "A" }, dataManager.Items.Select(item => item.Text));
        }

        [Fact]
        public void ATextCopiedAgainFromTheHistoryStandsOnceAsCurrent()
        {
            DataManager dataManager = new DataManager();
            dataManager.AddItem("A");
            dataManager.AddItem("B");
            dataManager.AddItem("C");

            // Copying A again takes it out of the history and makes it current, while C, the old
            // current, moves to the top of the list.
            dataManager.AddItem("A");

            Assert.Equal("A", dataManager.CurrentBuffer);
            Assert.Equal(new[] { "C", "B" }, dataManager.Items.Select(item => item.Text));
        }

        [Fact]
        public void ElevenCopiesKeepNineEntriesAndDropTheOldest()
        {
            DataManager dataManager = new DataManager();

            for (int i = 1; i <= 11; i++)
            {
                dataManager.AddItem("copy " + i);
            }

            // Copy 11 is current and copies 10 down to 2 fill the nine history slots, so copy 1,
            // the oldest, has been dropped.
            Assert.Equal(9, dataManager.ItemCount);
            Assert.Equal("copy 10", dataManager.Items.First().Text);
            Assert.Equal("copy 2", dataManager.Items.Last().Text);
        }
    }
}
