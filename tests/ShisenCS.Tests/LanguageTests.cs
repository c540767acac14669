using System;
using ShisenCS;
using ShisenDLL;
using Xunit;

// Message.get_String reads the language library by the built-in ordinals and falls back to the
// English entry when the library throws.
public class LanguageTests
{
    [Fact]
    public void EveryLanguageHoldsTheBuiltInOrdinals() {
        int count = Message.stringArray.Length;
        foreach (string lang in ShisenNls.languageList) {
            Assert.Equal(count, ShisenNls.getNumberOfMessages(lang));
            Assert.Equal(Message.stringArray[35], ShisenNls.getString(35, lang));
            Assert.NotEmpty(ShisenNls.getString(count - 1, lang));
            Assert.Throws<IndexOutOfRangeException>(() => ShisenNls.getString(count, lang));
        }
        Assert.Equal(ShisenNls.getString(101, "EN"), ShisenNls.getString(101, "XX"));
    }
}
