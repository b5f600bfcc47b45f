/*
 * Runs two-car and one-car drag heats through the rig. Fake InSim packets go in, and the tests
 * read back chat, buttons, host commands and the PB.txt file. Each car array holds PLID, position,
 * X, Y in metres and speed in m/s. Drive resends these arrays every 50 ms, so the program keeps
 * getting positions while a test waits for a message. Moving a car's Y forward after "Get ready!"
 * and before the lights end counts as a jump start. Setting Y to 403 with some speed is what these
 * tests treat as finishing.
 */
using System.IO;
using System.Linq;
using LfsInSimLib.IS_Packets;
using Xunit;

namespace ISRM.Tests
{
    public class DragTests
    {
        /// <summary>
        /// Settings passed in are applied after the three fixed ones, so a caller's value for the
        /// same key wins. Ann is the admin. The second Race(0) is sent after both players have
        /// joined.
        /// </summary>
        static Rig Heat(params string[] settings)
        {
            Rig rig = new Rig(new[] { "show_agreement=no", "mod_admin=no", "lights=Pro" }.Concat(settings).ToArray()).Start();
            rig.Race(0);
            rig.Connect(1, "Ann", admin: true);
            rig.Connect(2, "Ben");
            rig.Join(11, 1, "Ann");
            rig.Join(12, 2, "Ben");
            rig.Race(0);
            return rig;
        }

        /// <summary>
        /// Looks only at chat sent to UCID 2, which is Ben's connection.
        /// </summary>
        static bool Said(Rig rig, string text)
        {
            return rig.Chat(2).Contains(text);
        }

        [Fact]
        public void TwoDriversStageRaceAndTheWinnerIsNamed()
        {
            Rig rig = Heat("auto_restart_time=1");
            double[] ann = { 11, 1, -2, -0.4, 0 }, ben = { 12, 2, 2, -0.4, 0 };
            Assert.True(rig.Drive(10, () => Said(rig, "Get ready!"), ann, ben));
            Assert.True(rig.Drive(10, () => rig.Shown(1, "^2•   •   •") != null, ann, ben));
            // The condition never holds, so Drive runs its full half second and positions keep
            // flowing before Ann moves.
            rig.Drive(0.5, () => false, ann, ben);
            // Ann moves to a Y of 403 metres at 50 m/s, while Ben stays on the line.
            ann[3] = 403;
            ann[4] = 50;
            Assert.True(rig.Drive(5, () => Said(rig, "Ann wins!"), ann, ben));
            Assert.True(Rig.Within(2, () => rig.Texts(2).Any(t => t.StartsWith("^0ET - "))));
            // Ben finishes later and slower, so the results list both drivers with Ann first.
            ben[3] = 403;
            ben[4] = 40;
            // auto_restart_time=1 lets the program send /restart by itself once the heat is over.
            Assert.True(rig.Drive(15, () => rig.Commands().Contains("/restart"), ann, ben));
            Assert.Contains("Ann is the winner!", rig.All<IS_BTN>().Select(b => b.Text));
            // Each PB.txt line starts with the driver name, up to the first apostrophe. The order
            // checked is Ann, then Ben.
            Assert.Equal(new[] { "Ann", "Ben" }, File.ReadAllLines("PB.txt").Select(l => l.Split('\'')[0]));
            rig.Menu(1);
            rig.Click(1, "Top times");
            Assert.NotNull(rig.Shown(1, "Ann"));
            Assert.NotNull(rig.Shown(1, "Ben"));
        }

        [Fact]
        public void JumpStartAndNoFinishKickTheirDrivers()
        {
            Rig rig = Heat("distance=Eighth");
            double[] ann = { 11, 1, -2, -0.4, 0 }, ben = { 12, 2, 2, -0.4, 0 };
            Assert.True(rig.Drive(10, () => Said(rig, "Get ready!"), ann, ben));
            // Ben rolls one metre forward after "Get ready!", before the lights are done, so he is
            // caught jumping the start.
            ben[3] = 1;
            Assert.True(rig.Drive(3, () => Said(rig, "Ben jumped the start."), ann, ben));
            // Ann never moves, so with the Eighth distance she times out instead of winning.
            Assert.True(rig.Drive(30, () => Said(rig, "Ann did not finish in time."), ann, ben));
            Assert.DoesNotContain(rig.All<IS_MTC>(), m => m.msg.Contains("wins"));
        }

        [Fact]
        public void ALoneDriverPracticesAndGetsATime()
        {
            // Only one driver joins, so the program offers the Practice button instead of a heat.
            Rig rig = new Rig("show_agreement=no", "mod_admin=no", "lights=Pro").Start();
            rig.Race(0);
            rig.Connect(1, "Ann");
            rig.Join(11, 1, "Ann");
            Assert.True(Rig.Within(2, () => rig.Shown(1, "Practice") != null));
            double[] ann = { 11, 1, 0, -0.4, 0 };
            Assert.True(rig.Drive(15, () => rig.Chat(1).Contains("Get ready!"), ann));
            Assert.True(rig.Drive(10, () => rig.Shown(1, "^2•   •   •") != null, ann));
            rig.Drive(0.5, () => false, ann);
            ann[3] = 403;
            ann[4] = 50;
            Assert.True(rig.Drive(5, () => rig.Chat(1).Contains("Finished."), ann));
            // A single finish writes exactly one line.
            Assert.Single(File.ReadAllLines("PB.txt"));
        }

        [Fact]
        public void PracticeJumpStartsAreReadFromEachRacersOwnTicket()
        {
            // With practice=yes, each racer's jump is judged separately: Ben's is still reported
            // after Ann's.
            Rig rig = Heat("practice=yes");
            double[] ann = { 11, 1, -2, -0.4, 0 }, ben = { 12, 2, 2, -0.4, 0 };
            Assert.True(rig.Drive(15, () => Said(rig, "Get ready!"), ann, ben));
            ann[3] = 1;
            Assert.True(rig.Drive(2, () => Said(rig, "Ann jumped the start."), ann, ben));
            ben[3] = 1;
            Assert.True(rig.Drive(2, () => Said(rig, "Ben jumped the start."), ann, ben));
        }

        [Fact]
        public void SettingsCycleAndPitDqDisqualifies()
        {
            Rig rig = Heat("dq_teleport=yes");
            rig.Menu(1);
            rig.Click(1, "Drag settings");
            rig.Click(1, "^3Quarter");
            // The distance button cycles from Quarter to Half and the lights button from Pro to
            // LFS, and each change is announced in chat.
            Assert.True(Said(rig, "Distance: Half"));
            rig.Click(1, "^3Pro");
            Assert.True(Said(rig, "Lights: LFS"));
            Assert.NotNull(rig.Shown(1, "^3Half"));
            // With dq_teleport on, Ben pitting (IS_PLP) during the heat gets him disqualified.
            rig.In(new IS_PLP { PLID = 12 });
            Assert.True(Said(rig, "Ben is disqualified."));
        }
    }
}
