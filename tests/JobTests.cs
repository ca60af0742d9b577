/*
 * Drives the plugin through a scripted host and checks it frame by frame: settings loading and
 * saving, rows folding into chips and opening on hover, the sidebar and its drawn shape, card
 * previews, icon enlargement, the settings menu and its dealings with other mods. Each test
 * launches a fresh host with Start.Launch or Start.Dealt and disposes it at the end. In between it
 * adds cards, moves the mouse in screen pixels and runs frames, then reads scales, positions,
 * meshes and the captured log. Settings are static values brought in by the using static import,
 * so a test writes them directly, and a later launch on the same config folder reads them back.
 */
using System.IO;
using System.Linq;
using CardBarCollapse;
using Example;
using JeusticeChaos;
using TMPro;
using UnboundLib;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CardBarCollapse.CardBarCollapsePlugin;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void Awake_binds_the_five_settings_and_makes_the_controller()
        {
            using var host = Start.Launch(out var log);
            // A fresh config gives these defaults: collapsing on, the count shown, and the three
            // size and speed settings at 1.
            Assert.True(Collapsed.Value);
            Assert.Equal(1f, SidebarWidth.Value);
            Assert.Equal(1f, AnimSpeed.Value);
            Assert.True(ShowCount.Value);
            Assert.Equal(1f, PreviewSize.Value);
            // Assert.True with != is used rather than Assert.NotNull, since a destroyed controller
            // compares equal to null only through Unity's overloaded operator.
            Assert.True(CollapseController.Instance != null);
            Assert.Contains("CardBarCollapse 1.3.0 loaded.", log.ToString());
        }

        [Fact]
        public void Saved_settings_are_read_back_and_a_sidebar_width_out_of_range_comes_back_within_it()
        {
            var folder = Start.Folder();
            // CollapseRows under [State] is read back as Collapsed, and SidebarWidth = 5 lies
            // above the slider's 0.5..2 range, so it comes back as 2.
            File.WriteAllText(Path.Combine(folder, Guid + ".cfg"), "[State]\nCollapseRows = false\n[General]\nSidebarWidth = 5\n");
            using var host = Start.Launch(out _, config: folder);
            Assert.False(Collapsed.Value);
            Assert.Equal(2f, SidebarWidth.Value);
        }
    }

    public class FoldTests
    {
        [Fact]
        public void Each_row_folds_into_a_chip_in_its_players_colour_showing_its_count()
        {
            using var host = Start.Dealt();
            // Start.Dealt leaves player 0 with two cards and player 1 with one, as the counts "2"
            // and "1" checked below show.
            for (int p = 0; p < 2; p++)
            {
                var chip = host.Chip(p);
                // Folded squares are flattened to zero width while the chip stands at full size
                // over the last square's centre.
                Assert.All(host.Squares(p), s => Assert.Equal(0f, s.localScale.x));
                Assert.Equal(1f, chip.localScale.x, 3);
                Assert.Equal(Start.Centre(host.Squares(p).Last()).x, Start.Centre(chip).x, 3);
                Assert.Equal(ExtraPlayerSkins.GetPlayerSkinColors(p).color, chip.GetComponent<Image>().color);
                Assert.Empty(chip.GetComponentsInChildren<CardBarButton>(true));
                Assert.Equal(p == 0 ? "2" : "1", chip.GetComponentInChildren<TMP_Text>(true).text);
            }
        }

        [Fact]
        public void Count_off_empties_the_text_collapse_off_hides_the_chip_and_a_hidden_bar_hides_its_chip()
        {
            using var host = Start.Launch(out _);
            // The count is turned off before any card arrives, and the chip's text must then be
            // empty.
            ShowCount.Value = false;
            host.AddCard(0, "A");
            host.AddCard(1, "B");
            host.Frames(60);
            Assert.Equal("", host.Chip(0).GetComponentInChildren<TMP_Text>(true).text);

            // One frame is enough for a chip to follow its bar into the hidden state.
            host.Bars[1].gameObject.SetActive(false);
            host.Frames(1);
            Assert.False(host.Chip(1).gameObject.activeSelf);

            // With collapsing off, the rows come back at scale 1 and the chip shrinks to zero
            // within 60 frames.
            Collapsed.Value = false;
            host.Frames(60);
            Assert.Equal(1f, host.Squares(0)[0].localScale.x);
            Assert.Equal(0f, host.Chip(0).localScale.x);
        }
    }

    public class HoverTests
    {
        [Fact]
        public void A_chip_under_the_mouse_opens_its_row_from_the_right_until_the_grace_after_it_leaves()
        {
            using var host = Start.Dealt();
            // After 12 hovered frames the second square is wider than the first, so the row opens
            // from its right end.
            Start.Hover(host, host.Chip(0), 12);
            Assert.True(host.Squares(0)[1].localScale.x > host.Squares(0)[0].localScale.x);
            host.Frames(30);
            Assert.All(host.Squares(0), s => Assert.True(s.localScale.x >= 1f));
            Assert.Equal(0f, host.Squares(1)[0].localScale.x);

            // Moving to (1000, 500) leaves the chip. Twelve frames later the row is still fully
            // open, which is the grace period, and 60 more fold it again.
            host.Mouse(1000f, 500f);
            host.Frames(12);
            Assert.All(host.Squares(0), s => Assert.Equal(1f, s.localScale.x));
            host.Frames(60);
            Assert.All(host.Squares(0), s => Assert.Equal(0f, s.localScale.x));
        }

        [Fact]
        public void An_opened_row_stays_open_while_the_mouse_is_over_its_cards()
        {
            using var host = Start.Launch(out _);
            host.AddCard(0, "A");
            host.AddCard(0, "B");
            host.Frames(60);
            // Forty frames on the chip open the row. The mouse then moves onto its first square
            // and must keep it open for 60 frames, longer than the fold took in the test above.
            Start.Hover(host, host.Chip(0), 40);
            Start.Hover(host, host.Squares(0)[0], 60);
            Assert.All(host.Squares(0), s => Assert.True(s.localScale.x >= 1f));
        }
    }

    public class SidebarTests
    {
        [Fact]
        public void The_sidebar_stands_beside_the_rows_and_a_click_switches_collapsing_for_good()
        {
            var folder = Start.Folder();
            using (var host = Start.Launch(out _, config: folder))
            {
                // With no cards dealt, the sidebar stays inactive even after 30 frames.
                host.Frames(30);
                Assert.False(host.Sidebar.gameObject.activeInHierarchy);
                host.AddCard(0, "A");
                host.AddCard(1, "B");
                host.Frames(60);
                var bar = Host.ScreenRect(host.Sidebar);
                Assert.True(host.Sidebar.gameObject.activeInHierarchy);
                // The rows' left edge is the first square's centre less half its 40 px, and the
                // bar is as tall as both rows with 6 px of padding above and below.
                Assert.Equal(Start.Centre(host.Squares(0)[0]).x - 20f, bar.xMax, 2);
                Assert.Equal(1026f, bar.yMax, 2);
                Assert.Equal(924f, bar.yMin, 2);

                // The mouse rests on the bar's centre for 5 frames before the click, and Click
                // reports what it hit.
                host.Mouse(bar.center.x, bar.center.y);
                host.Frames(5);
                Assert.Equal("clicked Sidebar", host.Click());
                Assert.False(Collapsed.Value);
                host.Frames(60);
                Assert.Equal(1f, host.Squares(0)[0].localScale.x);
            }

            // A second launch on the same folder reads Collapsed back as off, so the click was
            // saved.
            using (var again = Start.Launch(out _, config: folder))
            {
                Assert.False(Collapsed.Value);
            }
        }

        [Fact]
        public void A_row_opened_by_hover_bends_the_shape_outward()
        {
            using var host = Start.Dealt();
            var shape = host.Sidebar.GetComponentInChildren<BarShape>(true);
            // A 40 px square makes an 11.2 px bar, drawn from -11.2 to 0 at rest.
            Assert.Equal(-11.2f, shape.mesh.positions.Min(v => v.x), 2);
            Assert.Equal(0f, shape.mesh.positions.Max(v => v.x), 2);
            // The top edge at 51 is half of the 102 px that the two rows and their padding give in
            // the sidebar test.
            Assert.Equal(51f, shape.mesh.positions.Max(v => v.y), 2);
            Start.Hover(host, host.Chip(0), 30);
            // Once the row opens, the shape's left edge passes -20, well beyond its 11.2 px rest
            // width.
            Assert.True(shape.mesh.positions.Min(v => v.x) < -20f);
        }

        [Fact]
        public void The_sidebar_glows_under_the_mouse_and_dims_while_rows_are_open()
        {
            using var host = Start.Launch(out _);
            host.AddCard(0, "A");
            host.Frames(60);
            var shape = host.Sidebar.GetComponentInChildren<BarShape>(true);
            // The red channel of the first vertex serves as the glow measure, and hovering must
            // raise it by more than 30.
            byte rest = shape.mesh.colors[0].r;
            Start.Hover(host, host.Sidebar, 20);
            Assert.True(shape.mesh.colors[0].r > rest + 30);

            host.Mouse(1000f, 500f);
            Collapsed.Value = false;
            host.Frames(60);
            // With the mouse away and the rows open, the alpha drops to 115 of 255.
            Assert.Equal(115, shape.mesh.colors[0].a);
        }
    }

    public class PreviewTests
    {
        /// <summary>
        /// Builds a host with collapsing off and two cards for player 0, so its squares stand open
        /// and can be hovered directly.
        /// </summary>
        private static Host Open(int players = 2)
        {
            var host = Start.Launch(out _, players);
            Collapsed.Value = false;
            host.AddCard(0, "A");
            host.AddCard(0, "B");
            host.Frames(60);
            return host;
        }

        /// <summary>
        /// Converts a screen x to a world x through the main camera at depth 10, so preview
        /// positions can be compared with square edges.
        /// </summary>
        private static float WorldX(float screenX) => MainCam.instance.cam.ScreenToWorldPoint(new Vector3(screenX, 0f, 10f)).x;

        [Fact]
        public void A_hovered_square_shows_its_card_scaled_in_front_beside_the_rows_until_the_mouse_leaves()
        {
            using var host = Open();
            PreviewSize.Value = 1.5f;
            var square = host.Squares(0)[1];
            Start.Hover(host, square, 30);
            var card = host.Preview(0);
            Assert.True(card != null);
            // The hovered square grows to 1.1, while the preview takes the PreviewSize scale of
            // 1.5.
            Assert.Equal(1.1f, square.localScale.x, 3);
            Assert.Equal(1.5f, card.transform.localScale.x, 3);
            Assert.All(card.GetComponentsInChildren<Canvas>(true), c => Assert.True(c.sortingOrder >= 30000 && c.sortingLayerName == "MostFront"));
            // The preview lies right of the square's right edge, which is its centre plus half of
            // its 40 px.
            Assert.True(card.transform.position.x > WorldX(Start.Centre(square).x + 20f));

            var placed = card.transform.position;
            // The card is moved by hand and is back in place one frame later, so the plugin places
            // it on every hovered frame.
            card.transform.position = placed + new Vector3(5f, 0f, 0f);
            host.Frames(1);
            Assert.Equal(placed, card.transform.position);

            host.Mouse(1000f, 500f);
            host.Frames(1);
            Assert.True(host.Preview(0) == null);
        }

        [Fact]
        public void The_preview_goes_to_the_roomier_side_or_below_the_rows_when_neither_holds_enough()
        {
            using var host = Open();
            var bar = (RectTransform)host.Bars[0].transform;
            var home = bar.anchoredPosition;
            // With the bar pushed far right there is little room on that side, so the preview must
            // go left of the square's left edge.
            bar.anchoredPosition = new Vector2(1700f, home.y);
            host.Frames(1);
            Start.Hover(host, host.Squares(0)[0], 5);
            Assert.True(host.Preview(0).transform.position.x < WorldX(Start.Centre(host.Squares(0)[0]).x - 20f));

            // Moving to (0, 0) ends the first hover before the bar goes back.
            host.Mouse(0f, 0f);
            bar.anchoredPosition = home;
            // A 450 px screen with a preview at 3x leaves room on neither side, so the preview
            // must sit more than 10 world units below the rows' bottom edge.
            Screen.width = 450;
            PreviewSize.Value = 3f;
            host.Frames(1);
            Start.Hover(host, host.Squares(0)[0], 5);
            float rowsBottom = MainCam.instance.cam.ScreenToWorldPoint(new Vector3(0f, Start.Centre(host.Squares(0)[0]).y - 20f, 10f)).y;
            Assert.True(host.Preview(0).transform.position.y < rowsBottom - 10f);
        }

        [Fact]
        public void A_hover_that_the_game_leaves_without_a_card_gets_a_finished_copy()
        {
            using var host = Open();
            // Clearing cardPos leaves the hover without a game card, so the plugin has to make its
            // own copy.
            host.Bars[0].cardPos = null;
            Start.Hover(host, host.Squares(0)[0], 5);
            var card = host.Preview(0);
            Assert.True(card != null && card.activeSelf);
            // The copy must be active, with its collider disabled, its visuals flagged as set and
            // the child holding SetScaleToZero at scale 1.15.
            Assert.False(card.GetComponent<Collider2D>().enabled);
            Assert.True(card.GetComponent<CardVisuals>().firstValueToSet);
            Assert.Equal(1.15f, card.GetComponentInChildren<SetScaleToZero>(true).transform.localScale.x, 3);
        }

        [Fact]
        public void A_hidden_or_destroyed_square_ends_its_hover()
        {
            using var host = Open();
            Start.Hover(host, host.Squares(0)[0], 5);
            // Hiding the square must end the hover within a single engine frame.
            host.Squares(0)[0].gameObject.SetActive(false);
            // The engine alone, with no pointer exit from the host.
            Engine.Frame(Host.FrameTime);
            Assert.True(host.Preview(0) == null);

            Start.Hover(host, host.Squares(0)[0], 5);
            Assert.True(host.Preview(0) != null);
            // Destroy only queues the square until the frame ends, so two frames run before the
            // preview is expected to be gone.
            Object.Destroy(host.Squares(0)[0].gameObject);
            host.Frames(2);
            Assert.True(host.Preview(0) == null);
        }
    }

    public class IconTests
    {
        /// <summary>
        /// The bar's first child is its template square, and squares made afterwards start with its
        /// icon's size, as the next test relies on.
        /// </summary>
        private static Transform TemplateIcon(Host host, int player) => host.Bars[player].transform.GetChild(0).Find("Icon");

        [Fact]
        public void A_new_cards_icon_is_enlarged_to_fill_its_square_a_few_frames_later()
        {
            using var host = Start.Launch(out var log);
            host.AddCard(0, "A");
            host.Frames(2);
            var icon = host.Squares(0)[0].Find("Icon");
            // Two frames after the card arrives, the icon still has its 0.15 scale; the
            // enlargement comes by the fifth frame.
            Assert.Equal(0.15f, icon.localScale.x, 3);
            host.Frames(3);
            // A 30 px icon at 0.15 draws 4.5 px in a 40 px square: 40 / 4.5 = 8.89.
            Assert.Equal(0.15f * 40f / 4.5f, icon.localScale.x, 3);
            Assert.Contains("enlarged x8.89", log.ToString());
        }

        [Fact]
        public void An_icon_drawn_at_frame_size_is_restored_and_one_that_fills_is_left()
        {
            // The template icons are resized before any card arrives. The 40 px icon matches the
            // 40 px square, so it is put back to scale 1. At 0.15, the 250 px icon draws 37.5 px,
            // close enough to fill, so its scale stays as it is.
            using var host = Start.Launch(out var log);
            ((RectTransform)TemplateIcon(host, 0)).sizeDelta = new Vector2(40f, 40f);
            ((RectTransform)TemplateIcon(host, 1)).sizeDelta = new Vector2(250f, 250f);
            host.AddCard(0, "A");
            host.AddCard(1, "B");
            host.Frames(5);
            Assert.Equal(1f, host.Squares(0)[0].Find("Icon").localScale.x);
            Assert.Equal(0.15f, host.Squares(1)[0].Find("Icon").localScale.x, 3);
            Assert.Contains("restored to full size", log.ToString());
            Assert.Contains("left as is", log.ToString());
        }
    }

    public class MenuTests
    {
        [Fact]
        public void The_settings_page_lists_its_controls_from_both_menus_and_each_writes_its_setting()
        {
            using var host = Start.Launch(out _);
            // Describe turns a page into text lines, such as a slider's label, value and range,
            // which the checks below match.
            var page = Host.Describe(host.Menu().Single(p => p.name == Name));
            Assert.Contains("text \"CardBarCollapse\"", page);
            Assert.Contains("slider Sidebar Width = 1 (0.5..2)", page);
            Assert.Contains("slider Animation Speed = 1 (0.25..3)", page);
            Assert.Contains("slider Card Preview Size = 1 (0.5..2)", page);
            Assert.True(host.Open(Name));
            // Set changes a control by its label, and each write shows up at once in the setting's
            // Value.
            host.Set("Collapsed", "off");
            host.Set("Show Card Count On Boxes", "off");
            host.Set("Sidebar Width", "1.5");
            host.Set("Animation Speed", "2");
            host.Set("Card Preview Size", "0.75");
            Assert.False(Collapsed.Value);
            Assert.False(ShowCount.Value);
            Assert.Equal(1.5f, SidebarWidth.Value);
            Assert.Equal(2f, AnimSpeed.Value);
            Assert.Equal(0.75f, PreviewSize.Value);
            host.Back();

            // The pause menu shows a single page, and its toggle reflects the value set from the
            // main menu.
            host.Pause(true);
            Assert.Contains("toggle Collapsed = off", Host.Describe(host.Menu().Single()));
        }

        [Fact]
        public void Card_Bar_Patchs_controls_stand_on_this_page_and_opening_it_unfolds_rows_until_back()
        {
            using var host = Start.Launch(out var log, cardBarPatch: true);
            host.AddCard(0, "A");
            host.Frames(60);
            var pages = host.Menu();
            // The other mod's page is not listed on its own; its Hide Key toggle sits on this page
            // instead.
            Assert.DoesNotContain(pages, p => p.name == "Card Bar Patch");
            Assert.Contains("toggle Hide Key = on", Host.Describe(pages.Single()));

            // Opening this page from the main menu logs the preview and unfolds the rows; Back
            // folds them again.
            host.Open(Name);
            Assert.Contains("previewing the card bar", log.ToString());
            host.Frames(60);
            Assert.Equal(1f, host.Squares(0)[0].localScale.x);
            host.Back();
            host.Frames(60);
            Assert.Equal(0f, host.Squares(0)[0].localScale.x);
        }

        [Fact]
        public void Inside_the_pause_menu_the_page_keeps_its_own_controls_and_no_preview_runs()
        {
            using var host = Start.Launch(out var log, cardBarPatch: true);
            // Inside the pause menu, the other mod's toggle is absent and opening the page leaves
            // the rows folded.
            host.Pause(true);
            Assert.DoesNotContain("Hide Key", Host.Describe(host.Menu().Single()));
            host.Open(Name);
            Assert.DoesNotContain("previewing the card bar", log.ToString());
            Assert.True(CollapseController.Folded);
        }

        [Fact]
        public void A_Card_Bar_Patch_page_without_a_builder_stays_a_page_of_its_own()
        {
            using var host = Start.Launch(out _);
            // A page registered with no builder under the other mod's name is left as a page of
            // its own.
            Unbound.RegisterMenu("Card Bar Patch", () => { }, null);
            Assert.Contains(host.Menu(), p => p.name == "Card Bar Patch");
        }
    }

    public class OtherModAndUnloadTests
    {
        [Fact]
        public void Jeustice_Chaoss_language_button_is_never_drawn()
        {
            using var host = Start.Launch(out var log, jeustice: true);
            host.Frames(10);
            // LanguageToggle.Draws counts the other mod's button draws, and after 10 frames it
            // must still be zero.
            Assert.Equal(0, LanguageToggle.Draws);
            Assert.Contains("Jeustice Chaos found: language button hook installed.", log.ToString());
        }

        [Fact]
        public void Unloading_removes_the_chips_and_puts_every_square_back_at_scale_one()
        {
            using var host = Start.Dealt();
            // Unload reports the scale of every square, three here for player 0's two cards and
            // player 1's one, all back at 1, and both chips are gone afterwards.
            Assert.Equal("1 1 1", host.Unload());
            Assert.Null(host.Chip(0));
            Assert.Null(host.Chip(1));
        }
    }
}
