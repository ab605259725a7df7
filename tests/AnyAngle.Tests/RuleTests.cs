/*
 * Checks the limits, precedences and refusals behind the jobs, using the same Session scripts,
 * some with settings text passed as config. Each expectation is traced from the step sizes and
 * angles that the jobs establish.
 */
using Xunit;
using static AnyAngle.Tests.Session;

namespace AnyAngle.Tests
{
    // The rules, branches and refusals that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void Offset_is_clamped_to_MaxOffset_along_its_direction_and_rounded_to_millimetres()
        {
            // Two keypad pluses select the 1 m step, so right and forward make (1, 0, 1) of length
            // 1.414, which the clamp scales to 0.7071 per axis, rounded to 0.707.
            string output = Run(Tap("KeypadPlus") + Tap("KeypadPlus") + Tap("RightArrow") + Tap("UpArrow") + Show,
                "[General]\nMaxOffset = 1\n");
            Assert.Contains("ghost wood_floor at (0.707, 0, 4.707)", output);
        }

        [Fact]
        public void A_held_key_repeats_after_0_4_s_then_every_0_05_s()
        {
            // Frame 25 or 26 is 0.4 s after the press, and each repeat comes 3 or 4 frames after the last.
            string[] shows = Shows(Run("hold UpArrow\nframes 23\nshow\nframes 3\nshow\nframes 4\nshow\n"));
            // The press itself gives the first step, and 23 frames are still short of the first
            // repeat.
            Assert.Contains("side 0.05 m", shows[0]);
            // Three frames later the first repeat has come.
            Assert.Contains("side 0.10 m", shows[1]);
            // Four more frames bring the next repeat.
            Assert.Contains("side 0.15 m", shows[2]);
        }

        [Fact]
        public void Step_size_wraps_at_both_ends()
        {
            // Medium, coarse, large, fine (0.01 m), then back to large (1 m).
            string output = Run(Tap("KeypadPlus") + Tap("KeypadPlus") + Tap("KeypadPlus") + Tap("PageUp") + Tap("KeypadMinus")
                + Tap("PageUp") + Show);
            // Fine 0.01 plus large 1 gives y 1.01, which shows the wrap from large to fine and
            // from fine back to large.
            Assert.Contains("ghost wood_floor at (0, 1.01, 4)", output);
        }

        [Fact]
        public void A_move_key_wins_over_a_modifier_and_Shift_with_Ctrl_picks_the_step()
        {
            string output = Run(Turn(1, "Z", "LeftShift") + Turn(1, "LeftShift", "LeftControl")
                + Turn(1, "V", "LeftControl") + Show);
            // Z with Shift moves forward 0.05 instead of tilting, Shift+Ctrl sets coarse, and V
            // with Ctrl moves 0.25 up instead of rolling.
            Assert.Contains("ghost wood_floor at (0, 0.25, 4.05) fwd (0, 0, 1) up (0, 1, 0)", output);
            Assert.Contains("Rot 0 / 0 / 0", output);
        }

        [Fact]
        public void Aiming_at_a_nudged_piece_takes_off_its_stored_offset()
        {
            // Too far from the piece's corners to snap, on its top at y 0.3.
            string output = Run(Tap("PageUp") + Tap("Mouse0") + "aim 0.6 0.3 4\n" + Show);
            // The aim's y of 0.3 less the piece's stored 0.05 is 0.25, and the ghost's own 0.05
            // brings it back to 0.3.
            Assert.Contains("ghost wood_floor at (0.6, 0.3, 4)", output);
        }

        [Fact]
        public void An_overlap_stays_invalid_without_IgnoreInvalid_and_an_others_ward_refuses_before_it_is_ignored()
        {
            string strict = Run(Tap("Mouse0") + "aim 1.4 0 4\n" + Tap("PageUp") + Show, "[General]\nIgnoreInvalid = false\n");
            // With IgnoreInvalid off, the overlap at x 1.4 keeps the game's own verdict.
            Assert.Contains("shown InvalidPlacementZone, looks invalid", strict);
            // The game alone lets the first piece into the ward; the nudged ghost then overlaps it.
            string warded = Run("aim 10 0 6\n" + Tap("Mouse0") + "aim 8.6 0 6\n" + Tap("PageUp") + Show);
            // The ward is checked before the overlap would be ignored, so the ghost reports
            // PrivateZone.
            Assert.Contains("shown PrivateZone, looks invalid", warded);
        }

        [Fact]
        public void Copy_from_a_piece_without_stored_values_gives_zero_and_from_nothing_changes_nothing()
        {
            string nothing = Run(Tap("PageUp") + Tap("LeftControl", "C") + Show);
            // Nothing is in view, so Ctrl+C prints no message and the 0.05 from PageUp stays.
            Assert.DoesNotContain("copied", nothing);
            Assert.Contains("Offset up 0.05", nothing);
            // This piece was placed before PageUp, so it has no stored values, and copying from it
            // gives zero.
            string plain = Run(Tap("Mouse0") + Tap("PageUp") + Tap("LeftControl", "C") + Show);
            Assert.Contains("[TopLeft] Offset and rotation copied", plain);
            Assert.Contains("Offset up 0.00", plain);
        }

        [Fact]
        public void ResetAfterPlace_resets_once_the_piece_has_its_values()
        {
            string output = Run(Tap("PageUp") + Tap("Mouse0") + Show, "[General]\nResetAfterPlace = true\n");
            // The placed piece keeps its 0.05 offset, so the reset comes only after the values are
            // stored.
            Assert.Contains("vbb_off (0, 0.05, 0)", output);
            Assert.Contains("[Info   :AnyAngle] Reset offset and rotation", output);
            Assert.Contains("Offset up 0.00", output);
        }

        [Fact]
        public void Gizmo_rings_a_turn_about_the_ghosts_own_tilted_axis()
        {
            string output = Run(Turn(1, "LeftShift") + "hold LeftControl\n" + Show);
            // Holding Ctrl without turning the wheel already shows the roll ring, drawn about the
            // forward axis that is tilted 5 degrees.
            Assert.Contains("gizmo ring2 centre", output);
            Assert.Contains("about (0, -0.0872, 0.9962)", output);
            Assert.DoesNotContain("shaft", output);
        }

        [Fact]
        public void Keys_rebound_in_the_config_file_take_over()
        {
            // W replaces UpArrow for forward and G replaces Z for the depth wheel; z 4.1 is W's
            // 0.05 plus G's 0.05, with UpArrow adding nothing.
            string output = Run(Tap("W") + Tap("UpArrow") + Turn(1, "G") + Show, "[Keys]\nForward = W\nWheelDepth = G\n");
            Assert.Contains("ghost wood_floor at (0, 0, 4.1)", output);
            Assert.Contains("gui G + Wheel | Move forward / back", output);
        }

        [Fact]
        public void Nothing_reacts_while_a_game_window_has_the_input()
        {
            string output = Run(Tap("Tab") + Tap("PageUp") + Turn(1, "LeftShift") + Show);
            // Once the game's inventory is open, PageUp and the Shift wheel change neither the
            // ghost nor the panel.
            Assert.Contains("[Game] Inventory open", output);
            Assert.Contains("ghost wood_floor at (0, 0, 4)", output);
            Assert.Contains("Offset up 0.00  side 0.00 m   Rot 0 / 0 / 0", output);
        }

        [Fact]
        public void ShowHud_off_draws_no_panel()
        {
            // With ShowHud false, no output line starts with gui.
            Assert.DoesNotContain("gui", Run(Show, "[General]\nShowHud = false\n"));
        }
    }
}
