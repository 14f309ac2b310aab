/*
 * Each submitted line is echoed in colour with its result below it. A line starting with "!" runs
 * as a statement and echoes an empty result, so "x16 = 7" makes the next line give 14. Submitting
 * also clears the field.
 */
using System.Reflection;
using Xunit;

[Collection("Game")]
public class LuaConsoleTests
{
    [Fact]
    public void EnterRunsTheTypedLuaAndEchoesItsResult()
    {
        StartedGame.NewGame();
        var console = LuaConsole.Instance;

        console.inputField.text = "1+2";
        console.inputField.onSubmit.Invoke(console.inputField.text);
        console.inputField.onSubmit.Invoke("!x16 = 7");
        console.inputField.onSubmit.Invoke("x16 * 2");

        Assert.Equal("<color=#60e060>> 1+2</color>\n3\n<color=#60e060>> !x16 = 7</color>\n\n<color=#60e060>> x16 * 2</color>\n14\n",
            console.scrollViewText.text);
        Assert.Equal("", console.inputField.text);
    }
}
