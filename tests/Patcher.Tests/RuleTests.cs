/*
 * These tests call ListDownloader.Validate, BannerText.Choose and Updater directly, without a
 * window, to check the rules the jobs rest on: which patch lists are accepted, which banner text
 * is chosen, and that no new pass starts after a cancel.
 */
using System.IO;
using System.Text;
using Selrifen.Patcher.Source_files;
using Xunit;

namespace Selrifen.Patcher.Tests
{
    // The rules that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// A valid list is sorted, ends each line in CRLF, gives checksums as eight lowercase hex
        /// digits, and holds the game plus one pack entry.
        /// </summary>
        const string Good = "Ixnodex.exe 0000abcd 5\r\npack/data.0000abcd 0000abcd 3\r\n";

        [Fact]
        public void ValidateAcceptsASortedListWithTheGameAndAPack()
        {
            Assert.Equal(2, ListDownloader.Validate(Encoding.ASCII.GetBytes(Good)).Count);
        }

        /// <summary>
        /// The rejected lists, in order: empty, no final CRLF, lone CR, lone LF, non-ASCII name,
        /// uppercase hex, oversized size, parent path, unsorted, duplicate, no pack, no game.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("Ixnodex.exe 0000abcd 5\r\npack/data.0000abcd 0000abcd 3")]
        [InlineData("Ixnodex.exe 0000abcd 5\rpack/data.0000abcd 0000abcd 3\r\n")]
        [InlineData("Ixnodex.exe 0000abcd 5\npack/data.0000abcd 0000abcd 3\r\n")]
        [InlineData("Ixnodex.exe 0000abcd 5\r\npack/dätä 0000abcd 3\r\n")]
        [InlineData("Ixnodex.exe 0000ABCD 5\r\npack/data.0000abcd 0000abcd 3\r\n")]
        [InlineData("Ixnodex.exe 0000abcd 99999999999999999999\r\npack/data.0000abcd 0000abcd 3\r\n")]
        [InlineData("Ixnodex.exe 0000abcd 5\r\npack/../data 0000abcd 3\r\n")]
        [InlineData("pack/data.0000abcd 0000abcd 3\r\nIxnodex.exe 0000abcd 5\r\n")]
        [InlineData("Ixnodex.exe 0000abcd 5\r\nIxnodex.exe 0000abcd 5\r\npack/data.0000abcd 0000abcd 3\r\n")]
        [InlineData("pack/data.0000abcd 0000abcd 3\r\n")]
        [InlineData("Ixnodex.exe 0000abcd 5\r\n")]
        public void ValidateRejectsBrokenLists(string list)
        {
            // The lists are encoded as UTF-8 so that ä reaches Validate as non-ASCII bytes.
            Assert.Throws<InvalidDataException>(() => ListDownloader.Validate(Encoding.UTF8.GetBytes(list)));
        }

        [Fact]
        public void BannerTakesTitleAndTextFromTheLanguageThenEnglishThenTheFallback()
        {
            // With "de", the de-DE line listed first is taken and its empty text is filled from
            // the en line; "fr_FR" has no line of its own and gets the first two lines.
            const string content = "\uFEFFTitre\r\nTexte\r\nen=Title|Text\r\nde-DE=Titel|\r\nde=Zweiter|Zweiter\r\n";
            string title, text;
            Assert.True(BannerText.Choose(content, "de", out title, out text));
            Assert.Equal("Titel|Text", title + "|" + text);
            Assert.True(BannerText.Choose(content, "fr_FR", out title, out text));
            Assert.Equal("Titre|Texte", title + "|" + text);
            // Without an en line, the missing title comes from the first line.
            Assert.True(BannerText.Choose("Titre\nTexte\nes=|Hola", "es", out title, out text));
            Assert.Equal("Titre|Hola", title + "|" + text);
            // Content that starts with whitespace and "<html>" is refused.
            Assert.False(BannerText.Choose("  <html>", "en", out title, out text));
        }

        [Fact]
        public void RestartAndRepairAreRefusedAfterCancel()
        {
            // Cancel sets static state that stays set here; GameFolder.Launch clears it again for
            // the window tests.
            Updater.Cancel();
            Assert.False(Updater.Restart());
            Assert.False(Updater.Repair());
        }
    }
}
