/*
 * Exercises the type editor, opened from a light's type button or from the add-light picker:
 * copying a type, editing an own one, and the checks that refuse a broken type. The saving tests
 * read the next edit from the plugin socket and check that the light's typeId and the type's
 * definition under fixtureTypes travel together. Refused clicks Save and use and expects the given
 * message on screen; SetChannel reassigns a channel by clicking its button, then the function.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class TypeEditorTests : PluginTest
{
    void Refused(string why)
    {
        Click("Save and use");
        Assert.NotNull(Control(why, "label"));
    }

    void SetChannel(string channelButton, string function)
    {
        Click(channelButton);
        Click(function);
    }

    [Fact]
    public void SaveAndUseGivesTheLightTheCopiedTypeAndSendsItAlong()
    {
        Start(TwoPars);
        ClickInRow("B", "Par");
        Click("Copy this type…");
        // Saving the copy unchanged still gives it a my_ id and a "(my copy)" label.
        Click("Save and use");

        var root = Edit();
        string typeId = MiniJson.Str(MiniJson.Arr(root, "fixtures")[1], "typeId");
        Assert.StartsWith("my_", typeId);
        var type = Assert.Single(MiniJson.Arr(root, "fixtureTypes"));
        Assert.Equal(typeId, MiniJson.Str(type, "typeId"));
        Assert.Equal("Par (my copy)", MiniJson.Str(type, "label"));
        Assert.Equal(new[] { "dimmer", "r", "g", "b", "strobe" },
            MiniJson.Arr(type, "channels").Select(c => c as string ?? MiniJson.Str(c, "id")));
        Assert.NotNull(Control("Par (my copy)", "button"));   // B's type in its row
    }

    [Fact]
    public void TheSavedTypeKeepsItsDimmerRange()
    {
        Start(TwoPars);
        ClickInRow("B", "Par");
        Click("Copy this type…");
        // The dimmer's range field shows 255; three backspaces clear it before 200 is typed.
        ClickInRow("Dimmer", "255");
        for (int i = 0; i < 3; i++) Host.Press(KeyCode.Backspace);
        Host.Type("200");
        Click("Save and use");
        Edit();

        // B's type button now shows the copy's label.
        ClickInRow("B", "Par (my copy)");
        Click("Edit this type…");   // opens the saved type
        Assert.NotNull(Control("200", "field"));
    }

    [Fact]
    public void AnEditedOwnTypeGoesAlongAlthoughTheProjectHasIt()
    {
        // The project already holds my_own and A uses it; the edited version must still be sent.
        Start(TwoPars.Replace("'library':[", "'library':[{'typeId':'my_own','label':'Own','channels':['dimmer']},")
            .Replace("'typeId':'par','label':'A'", "'typeId':'my_own','label':'A'"));
        ClickInRow("A", "Own");
        Click("Edit this type…");
        Click("+ Add channel");
        Click("Red");
        Click("Save and use");

        var root = Edit();
        Assert.Equal(2, MiniJson.Arr(root, "fixtures").Count);
        Assert.Equal("my_own", MiniJson.Str(MiniJson.Arr(root, "fixtures")[0], "typeId"));
        var type = Assert.Single(MiniJson.Arr(root, "fixtureTypes"));
        Assert.Equal("my_own", MiniJson.Str(type, "typeId"));
        // The edited type's channel list with Red added as r.
        Assert.Equal(new object[] { "dimmer", "r" }, MiniJson.Arr(type, "channels"));
    }

    [Fact]
    public void ChecksRefuseBrokenTypes()
    {
        Start(TwoPars);
        Click("+ Add light");
        Click("New type…");
        Click("+ Add channel");
        Click("Red");
        // Adding Red gives a duplicate, the first refusal.
        Refused("Red is there twice");

        SetChannel("Red", "Pan fine");
        Refused("Pan fine needs Pan");

        SetChannel("Pan fine", "Colour wheel");
        for (int i = 0; i < 8; i++) Click("–");
        Refused("Colour wheel: add the colours (DMX value of each)");

        ClickInRow("Colour wheel", "✕");
        Click("Moving head");
        ClickInRow("Tilt", "✕");
        Refused("A moving head needs Pan and Tilt");

        Click("My light", "field");
        for (int i = 0; i < 8; i++) Host.Press(KeyCode.Backspace);
        Refused("Give the type a name");

        // None of the refused saves sent an edit, and the editor stays open.
        Assert.Null(Received(0.5f));
        Assert.NotNull(Control("Save and use"));
    }
}
