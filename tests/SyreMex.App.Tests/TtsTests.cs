using SyreMex.App.Services;

namespace SyreMex.App.Tests;

public class TtsTests
{
    [Fact]
    public void RepeatedWordsAreFoundAfterStretchedLettersAndLaughterShrink()
    {
        Assert.True(TtsTextFilter.HasRepeatedWord("hola HOLAAA amigos"));
        Assert.True(TtsTextFilter.HasRepeatedWord("jajajaja jaja"));
        Assert.False(TtsTextFilter.HasRepeatedWord("hola amigo hola"));
        Assert.False(TtsTextFilter.HasRepeatedWord(""));
        Assert.Equal("jaja que risa", TtsTextFilter.CollapseRepeatedSyllables("jajajajaja que risa"));
    }
}
