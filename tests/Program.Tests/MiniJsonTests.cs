/*
 * Tests rig JSON parsing and the fixture bank. RigJson covers both type lists ("library" and
 * "fixtureTypes"), channels given as plain strings and as objects with a range, shutter values or
 * colour-wheel slots, a point keyed by n, and MIDI mappings of both kinds. The bank test starts
 * loading, polls Ready, then searches entries and turns a mode into a rig type. It closes by
 * checking that the type's JSON parses back to the same typeId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

public class MiniJsonTests
{
    const string RigJson = @"{
  ""rigName"": ""Club"", ""revision"": 3,
  ""library"": [
    { ""typeId"": ""wash"", ""label"": ""Wash"", ""category"": ""Moving"", ""panRange"": 540, ""tiltRange"": 270,
      ""channels"": [
        ""pan"", ""tilt"",
        { ""id"": ""dimmer"", ""range"": [10, 200] },
        { ""id"": ""shutter"", ""open"": 255, ""closed"": 0, ""active"": 128 },
        { ""id"": ""color_wheel"", ""default"": 0,
          ""slots"": [ { ""dmx"": 0, ""color"": ""#ffffff"" }, { ""dmx"": 51, ""color"": ""#ff0000"" } ] }
      ] }
  ],
  ""fixtureTypes"": [
    { ""typeId"": ""par"", ""label"": ""Par"", ""channels"": [""dimmer"", ""r"", ""g"", ""b""] }
  ],
  ""fixtures"": [
    { ""id"": ""f1"", ""typeId"": ""wash"", ""label"": ""Head 1"", ""dmxStartChannel"": 17, ""group"": 2,
      ""points"": [ { ""n"": 3, ""pan"": 0.25, ""tilt"": 0.75, ""at"": { ""x"": 1.5, ""y"": -2, ""z"": 3 } } ] },
    { ""id"": ""f2"", ""typeId"": ""par"", ""dmxStartChannel"": 1, ""enabled"": false }
  ],
  ""midiMappings"": [
    { ""sourceType"": ""cc"", ""fixtureId"": ""f1"", ""noteRangeMin"": 1, ""noteRangeMax"": 2 },
    { ""sourceType"": ""note"", ""fixtureId"": ""f1"", ""noteRangeMin"": 48, ""noteRangeMax"": 59 },
    { ""sourceType"": ""note"", ""fixtureId"": ""f1"", ""noteRangeMin"": 60, ""noteRangeMax"": 71 }
  ]
}";

    [Fact]
    public void RigParsesFixturesTypesAndNoteRanges()
    {
        var rig = DmxRigData.Parse(RigJson);

        Assert.Equal("Club", rig.rigName);
        Assert.Equal(2, rig.fixtures.Count);
        var f1 = rig.fixtures[0];
        // Same instance, not an equal copy: the fixture's type comes from the parsed types
        // dictionary.
        Assert.Same(rig.types["wash"], f1.type);
        Assert.Equal(17, f1.dmxStart);
        Assert.Equal(2, f1.group);
        Assert.True(f1.enabled);
        Assert.False(rig.fixtures[1].enabled);
        // "par" is defined only under fixtureTypes, so that list also feeds the type lookup.
        Assert.Equal("par", rig.fixtures[1].type.typeId);
        // Points are indexed by their n value (3) even though the list holds a single point.
        Assert.Equal(1.5f, f1.points[3].at.x);
        Assert.Equal(-2f, f1.points[3].at.y);
        Assert.Equal(3f, f1.points[3].at.z);
        Assert.Equal(0.25f, f1.points[3].pan);
        Assert.Equal(48, f1.noteMin);   // the cc mapping is skipped, the first note mapping wins
        Assert.Equal(59, f1.noteMax);

        var info = f1.type.info;
        var dimmer = info[f1.type.Offset("dimmer")];
        // DMX values are scaled by 1/255, so the range [10, 200] becomes about 0.039 to 0.784.
        Assert.Equal(10f / 255f, dimmer.lo, 5);
        Assert.Equal(200f / 255f, dimmer.hi, 5);
        var shutter = info[f1.type.Offset("shutter")];
        // Open 255 maps to 1 and closed 0 maps to 0.
        Assert.Equal(1f, shutter.open, 5);
        Assert.Equal(0f, shutter.closed, 5);
        var wheel = info[f1.type.Offset("color_wheel")];
        Assert.Equal(2, wheel.slots.Count);
        // Slot DMX 51 scales to 0.2, and "#ff0000" gives red 1 and green 0.
        Assert.Equal(51f / 255f, wheel.slots[1].dmx, 5);
        Assert.Equal(1f, wheel.slots[1].rgba.r, 3);
        Assert.Equal(0f, wheel.slots[1].rgba.g, 3);
    }

    [Fact]
    public void FixtureBankLoadsSearchesAndMakesTypes()
    {
        FixtureBank.Load();
        // Polls every 20 ms for up to 5 s, so a load that never finishes fails on Ready rather
        // than hanging the test.
        var clock = Stopwatch.StartNew();
        while (!FixtureBank.Ready && clock.Elapsed < TimeSpan.FromSeconds(5))
            Thread.Sleep(20);

        Assert.True(FixtureBank.Ready);
        Assert.Null(FixtureBank.Error);
        Assert.Equal(6, FixtureBank.FixtureCount);   // fixtures in StreamingAssets/fixture_bank.json

        // A broad query matches two modes, and adding "7ch" narrows the result to one.
        Assert.Equal(2, FixtureBank.Search("slimpar").Count);
        var hits = FixtureBank.Search("SlimPAR 7ch");
        var mode = Assert.Single(hits);
        Assert.Equal("7-channel", mode.mode);
        Assert.True(mode.dimmer && mode.strobe && !mode.moves);
        Assert.Empty(FixtureBank.Search("nosuchlight"));

        var t = FixtureBank.ToType(mode);
        // The generated typeId is lower-case, starts with "bank_" and joins the model and mode
        // names with underscores.
        Assert.Equal("bank_chauvet_dj_slimpar_56_7_channel", t.typeId);
        Assert.Equal(new[] { "r", "g", "b", "color_macro", "strobe", "program", "dimmer" }, t.channels);
        Assert.Equal(mode.channels, t.channels.Count);
        // Round trip: the type's bankJson, parsed with MiniJson and then ParseType, gives back the
        // same typeId.
        Assert.Equal(t.typeId, DmxRigData.ParseType(MiniJson.Parse(t.bankJson)).typeId);
    }
}
