/*
 * Pins the one-line clip preview on two inputs: a block with mixed line endings, tabs and a blank
 * line, and an 80-character line that must be shortened to exactly 50.
 */
using SyvoRix.VS10X.Common;
using Xunit;

namespace SyvoRix.VS10X.SuperCopyPaste.Tests
{
    public class SupportTests
    {
        [Fact]
        public void BlockTrimJoinsTrimmedLinesAndDropsBlankOnes()
        {
            Assert.Equal("if (a) { b(); }", Support.BlockTrim("  if (a)\r\n\r\n  {\n\t b();  \n}\n"));
        }

        [Fact]
        public void BlockTrimCutsALongClipToFiftyCharactersEndingInDots()
        {
            string preview = Support.BlockTrim(new string('x', 80));

            Assert.Equal(50, preview.Length);
            Assert.Equal(new string('x', 47) + "...", preview);
        }
    }
}
