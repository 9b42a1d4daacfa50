/*
 * Checks that SetLanguage on a new BluOSClient accepts the code "de", setting Language to "German"
 * and translationLanguage to de. An unknown code leaves both unchanged.
 */
using Crestron.SimplSharp;
using Xunit;
using Zenvatix.SimplSharp.BluOS;

namespace BluOS.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void SetLanguageTakesAKnownCodeAndKeepsTheLanguageForAnUnknownOne()
        {
            BluOSClient client = new BluOSClient();
            client.SetLanguage(new SimplSharpString("de"));
            Assert.Equal("German", client.Language);
            Assert.Equal(TransLanguage.de, client.translationLanguage);

            client.SetLanguage(new SimplSharpString("klingon"));
            Assert.Equal("German", client.Language);
            Assert.Equal(TransLanguage.de, client.translationLanguage);
        }
    }
}
