/*
 * Drives the example host through Session with scripted key, wheel and aim commands, then checks
 * the printed log lines, ghost and piece poses, help panel and gizmo lines. Each test starts a
 * fresh host process, so no adjustment carries over from one test to the next. Expected vectors
 * are the sines and cosines of the turns involved, as the traced numbers below show.
 */
using System.Text.RegularExpressions;
using Xunit;
using static AnyAngle.Tests.Session;

namespace AnyAngle.Tests
{
    // One test for each job of the add-on; the ghost stands at (0, 0, 4) where the camera looks.
    public class JobTests
    {
        [Fact]
        public void Load_logs_the_version_and_the_patches_move_a_nudged_ghost()
        {
            // PageUp raises the ghost by one medium step of 0.05 m, so y goes from 0 to 0.05.
            string output = Run(Tap("PageUp") + Show);
            Assert.Contains("[Info   :AnyAngle] AnyAngle v0.1.2 loaded.", output);
            Assert.Contains("ghost wood_floor at (0, 0.05, 4)", output);
        }

        [Fact]
        public void Keys_nudge_one_step_a_press_along_the_ghosts_level_axes()
        {
            // The game's own turn of four notches faces the ghost along +x, so its right is -z.
            string output = Run(Turn(4) + Tap("UpArrow") + Tap("RightArrow") + Tap("PageDown") + Show);
            // Forward 0.05 along +x, right 0.05 along -z and down 0.05 together give (0.05, -0.05,
            // 3.95).
            Assert.Contains("ghost wood_floor at (0.05, -0.05, 3.95) fwd (1, 0, 0)", output);
        }

        [Fact]
        public void Wheel_with_a_move_key_nudges_while_the_game_gets_no_wheel_and_no_buttons()
        {
            // X is the game's Sit button as well as the side move key.
            string output = Run(Turn(1, "X") + "hold X\n" + Tap("Space") + "release X\n" + Show + Tap("Space"));
            // One notch with X held moves 0.05 along the ghost's right, which is +x while it faces
            // +z, and the ghost does not turn.
            Assert.Contains("ghost wood_floor at (0.05, 0, 4) fwd (0, 0, 1)", output);
            Assert.DoesNotContain("[Game] Sit", output);
            // Space is tapped twice, once while X is held and once after the release, and only the
            // second jump reaches the game.
            Assert.Single(Regex.Matches(output, @"\[Game\] Jump"));
        }

        [Fact]
        public void Shift_and_Ctrl_wheel_tilt_and_roll_about_the_aim_point_and_the_plain_wheel_turns()
        {
            // A 5 degree tilt gives sin 0.0872 and cos 0.9962; the later 22.5 degree turn scales
            // the tilted forward to 0.3827 × 0.9962 = 0.3812 and 0.9239 × 0.9962 = 0.9204, while y
            // keeps -0.0872.
            string[] shows = Shows(Run(Turn(1, "LeftShift") + Show + Turn(1, "LeftControl") + Turn(1) + Show));
            Assert.StartsWith("wood_floor at (0, 0, 4) fwd (0, -0.0872, 0.9962) up (0, 0.9962, 0.0872)", shows[0]);
            // The game's own turn of 22.5 degrees comes on top of the tilt and the roll.
            Assert.StartsWith("wood_floor at (0, 0, 4) fwd (0.3812, -0.0872, 0.9204)", shows[1]);
            Assert.Contains("Rot 5 / 0 / -5", shows[1]);
        }

        [Fact]
        public void Step_size_cycles_with_the_keypad_and_shift_ctrl_wheel()
        {
            // Medium, then coarse (0.25 m), large (1 m) and coarse again.
            string output = Run(Tap("KeypadPlus") + Tap("PageUp") + Turn(1, "LeftShift", "LeftControl")
                + Tap("PageUp") + Tap("KeypadMinus") + Show);
            // PageUp at coarse adds 0.25, the Shift+Ctrl wheel moves to large, the next PageUp
            // adds 1 for y 1.25, and keypad minus brings the step back to coarse.
            Assert.Contains("ghost wood_floor at (0, 1.25, 4)", output);
            Assert.Contains("gui Shift + Ctrl + Wheel | Step size: coarse", output);
            // The Shift+Ctrl wheel changes only the step, so it leaves no tilt or roll behind.
            Assert.Contains("Rot 0 / 0 / 0", output);
        }

        [Fact]
        public void Delete_resets_the_offset_the_tilt_and_the_games_turn()
        {
            string output = Run(Turn(1) + Tap("PageUp") + Turn(1, "LeftShift") + Tap("Delete") + Show);
            Assert.Contains("[Info   :AnyAngle] Reset offset and rotation", output);
            // Offset, tilt and the game's own turn all return to zero, so forward is +z and up is
            // +y again.
            Assert.Contains("ghost wood_floor at (0, 0, 4) fwd (0, 0, 1) up (0, 1, 0)", output);
        }

        [Fact]
        public void A_placed_piece_stores_the_adjustment_only_while_adjusting()
        {
            // The first click places with no adjustment, so that piece stores nothing; after
            // PageUp the piece at the new aim stores its 0.05 m offset and a zero rotation.
            string output = Run(Tap("Mouse0") + "aim 0 0 8\n" + Tap("PageUp") + Tap("Mouse0") + Show);
            Assert.Contains("piece wood_floor at (0, 0, 4) fwd (0, 0, 1) up (0, 1, 0) vbb_off none vbb_rot none", output);
            Assert.Contains("piece wood_floor at (0, 0.05, 8) fwd (0, 0, 1) up (0, 1, 0) vbb_off (0, 0.05, 0) vbb_rot (0, 0, 0)", output);
        }

        [Fact]
        public void Ctrl_C_takes_the_offset_and_rotation_of_the_piece_in_view()
        {
            // The raised, tilted piece is placed, Delete clears the ghost, and Ctrl+C at the same
            // aim brings back 0.05 m up and the 5 degree tilt from that piece.
            string output = Run(Tap("PageUp") + Turn(1, "LeftShift") + Tap("Mouse0") + Tap("Delete")
                + Tap("LeftControl", "C") + Show);
            Assert.Contains("[TopLeft] Offset and rotation copied", output);
            Assert.Contains("gui Offset up 0.05  side 0.00 m   Rot 5 / 0 / 0", output);
        }

        [Fact]
        public void A_piece_snapped_to_a_nudged_piece_sits_level_with_it()
        {
            // Aimed 2.3 m along x, the ghost snaps to x 2 and takes the nudged piece's height of
            // 0.05 instead of ground level.
            string output = Run(Tap("PageUp") + Tap("Mouse0") + "aim 2.3 0 4\n" + Show);
            Assert.Contains("ghost wood_floor at (2, 0.05, 4) fwd (0, 0, 1) up (0, 1, 0) shown Valid", output);
        }

        [Fact]
        public void While_adjusting_an_overlap_may_be_placed_but_no_build_zones_and_others_wards_refuse()
        {
            // Shows cuts the output at each ghost line, so each entry also holds what was printed
            // before the next show, such as the refusal after the click in the ward.
            string[] shows = Shows(Run(Tap("Mouse0") + "aim 1.4 0 4\n" + Tap("PageUp") + Show + Tap("Mouse0")
                + "aim 10 0 6\n" + Show + Tap("Mouse0") + "aim -16 0 0\n" + Show));
            // The ghost overlaps the first piece at x 1.4 yet stays valid because an adjustment is
            // active.
            Assert.StartsWith("wood_floor at (1.4, 0.05, 4) fwd (0, 0, 1) up (0, 1, 0) shown Valid, looks valid", shows[0]);
            Assert.Contains("shown PrivateZone, looks invalid", shows[1]);
            Assert.Contains("[Center] Can't place: PrivateZone", shows[1]);
            Assert.Contains("shown NoBuildZone, looks invalid", shows[2]);
            // The overlapping ghost from the first show was placed at its nudged height.
            Assert.Contains("piece wood_floor at (1.4, 0.05, 4)", shows[2]);
        }

        [Fact]
        public void Help_panel_shows_the_piece_the_bound_keys_and_the_adjustment()
        {
            string output = Run(Tap("PageUp") + Show);
            Assert.Contains("gui Wood floor\n", output);
            Assert.Contains("gui Z + Wheel | Move forward / back", output);
            Assert.Contains("gui Num + / Num - | Step size up / down", output);
            Assert.Contains("gui LeftControl+C | Copy from piece", output);
            // The offset line reflects the one medium step taken by PageUp.
            Assert.Contains("gui Offset up 0.05  side 0.00 m   Rot 0 / 0 / 0", output);
        }

        [Fact]
        public void Gizmo_marks_the_axis_in_use_at_the_snap_point_nearest_the_aim_until_0_8_s_after()
        {
            // At the large step the ghost moves 1 m right and 1 m forward, which puts a corner at the aim.
            string[] shows = Shows(Run(Tap("KeypadPlus") + Tap("KeypadPlus") + Tap("RightArrow") + Tap("UpArrow")
                + "hold Z\nframes 1\nshow\nrelease Z\nframes 47\nshow\nframes 2\nshow\n"));
            // Holding Z selects the forward axis, and its shaft starts at (0, 0, 4), the snap
            // point that the two 1 m moves brought to the aim.
            Assert.Contains("gizmo shaft2 from (0, 0, 4) to", shows[0]);
            Assert.Contains("gizmo cone2", shows[0]);
            Assert.Contains("gui Forward / back", shows[0]);
            Assert.Contains("gizmo shaft2", shows[1]);
            // The gizmo is still drawn 47 frames after the release and gone two frames later,
            // together with the axis label, which brackets the 0.8 s.
            Assert.DoesNotContain("gizmo", shows[2]);
            Assert.DoesNotContain("gui Forward / back", shows[2]);
        }

        [Fact]
        public void Disabled_the_add_on_leaves_the_game_as_it_is()
        {
            // With Enabled false, PageUp moves nothing, X with the wheel reaches the game as Sit
            // plus its 22.5 degree turn (sin 0.3827, cos 0.9239), and no panel is drawn.
            string output = Run(Tap("PageUp") + Turn(1, "X") + Show, "[General]\nEnabled = false\n");
            Assert.Contains("ghost wood_floor at (0, 0, 4) fwd (0.3827, 0, 0.9239)", output);
            Assert.Contains("[Game] Sit", output);
            Assert.DoesNotContain("gui", output);
        }
    }
}
