/*
 * Drives the composite font and sprite tabs with simulated typing, clicks and picks on a temporary
 * project, then checks config.json, the tags on the asset and the dashboard's text dump. Each test
 * writes its .yy asset before Open, because ProjectInfo.Open reads the assets then, and fetches
 * its tab only after Open has found the dashboard.
 */
using System.Text.Json.Nodes;
using YoYoStudio.GUI;
using YoYoStudio.GUI.Gadgets;
using YoYoStudio.Resources;

namespace Cultured.Tests;

/// <summary>Jobs 13 and 14: composite fonts and sprites over the IDE's project assets.</summary>
public class AssetTests
{
    [Fact]
    public void Composite_font_is_added_through_the_prompt_and_maps_a_tagged_font_asset_per_language()
    {
        using var host = new Host().Config("\"fr\"");
        // Two glyph keys give glyphCount 2, which is the "2 glyphs" on the French row at the end;
        // the trailing commas parse because the .yy options allow them.
        host.Write("fonts/fnt_main/fnt_main.yy", """{ "$GMFont": "", "%Name": "fnt_main", "glyphs": { "32": {}, "65": {}, }, "tags": [], }""");
        host.Open();
        GUIBase fonts = host.Tab("Composite Fonts");

        Host.Click(fonts, "Add Composite Font");
        // A blank name comes first and is expected to be refused with the error on the dashboard;
        // the next Add opens a new dialog, which Dialog finds as the newest window.
        Input.Type(Host.All<TextBox>(host.Dialog()).Single(), "  ");
        Host.Click(host.Dialog(), "OK");
        Assert.Contains("Name can't be empty.", host.Screen());

        Host.Click(fonts, "Add Composite Font");
        Input.Type(Host.All<TextBox>(host.Dialog()).Single(), "Main");
        Host.Click(host.Dialog(), "OK");
        TableGadget table = Host.All<TableGadget>(fonts).Single();
        // Row 1 is the French row that the last assertion reads, its second child is the font
        // combo, and item 0 is expected to be fnt_main.
        Input.Choose((ComboBox)table.GetRows()[1].Children[1], 0);

        Assert.Equal("fnt_main", (string?)host.ReadConfig()["fonts"]!["Main"]!["fr"]);
        Assert.Contains("cultured_font", ProjectInfo.Resources.OfType<GMFont>().Single().tags);
        Assert.Contains("Row: Label \"fr - French\" | ComboBox \"fnt_main\" | Label \"2 glyphs\"", host.Screen());
    }

    [Fact]
    public void Composite_sprite_picks_sprites_in_the_browser_steps_the_subimage_and_None_clears_a_language()
    {
        using var host = new Host().Config("\"fr\"");
        // Frames f0 and f1 become paths ending f0.png and f1.png, so stepping to subimage 1 shows
        // f1.png.
        host.Write("sprites/spr_logo/spr_logo.yy", """{ "$GMSprite": "", "%Name": "spr_logo", "frames": [ { "name": "f0" }, { "name": "f1" }, ], "tags": [], }""");
        host.Open();
        GUIBase sprites = host.Tab("Composite Sprites");
        TableGadget table = Host.All<TableGadget>(sprites).Single();
        // Clicks the row's asset button, then the browser button with that label; "None" is the
        // browser's null choice.
        void Pick(int row, string choice)
        {
            Input.Click((Button)table.GetRows()[row].Children[1]);
            Host.Click(host.Dialog(), choice);
        }

        Host.Click(sprites, "Add Composite Sprite");
        Pick(0, "spr_logo");
        // After "+", the second row's composite is keyed "spr_logo:1", the sprite name and
        // subimage.
        Input.Click(Host.All<Button>(table.GetRows()[0]).Single(b => b.Label == "+"));
        Pick(1, "spr_logo");
        Assert.Equal("spr_logo", (string?)host.ReadConfig()["sprites"]!["spr_logo:1"]!["fr"]);

        Pick(1, "None");

        JsonNode composite = host.ReadConfig()["sprites"]!["spr_logo:1"]!;
        Assert.Equal(1, (int)composite["en"]!["subimage"]!);
        Assert.Null(composite["fr"]);
        Assert.Contains("cultured_sprite", ProjectInfo.Resources.OfType<GMSprite>().Single().tags);
        Assert.Contains("Image f1.png", host.Screen());
    }
}
