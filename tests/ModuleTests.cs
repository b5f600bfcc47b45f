/*
 * Tests the admin menu and the nascar module through the rig. Admin() opens the admin screen for
 * Ann, who is an admin, with Ben as a plain user; both are on track. Buttons are found by their
 * text and clicked, and the host commands they send are read back. Row finds a button on the same
 * screen row as a driver's name, which is how the per-driver penalty buttons are told apart. The
 * nascar tests feed in positions, a race start and lap packets, then check the race control lines
 * and each player's queued messages.
 */
using System.IO;
using System.Linq;
using LfsInSimLib.IS_Enums;
using LfsInSimLib.IS_Packets;
using Xunit;

namespace ISRM.Tests
{
    public class ModuleTests
    {
        /// <summary>
        /// Turns the drag module off and the admin module on. The final click leaves Ann's
        /// connection on the admin screen.
        /// </summary>
        static Rig Admin()
        {
            Rig rig = new Rig("show_agreement=no", "mod_drag=no", "mod_admin=yes").Start();
            rig.Connect(1, "Ann", admin: true);
            rig.Connect(2, "Ben");
            rig.Join(11, 1, "Ann");
            rig.Join(12, 2, "Ben");
            rig.Menu(1);
            rig.Click(1, "Admin");
            return rig;
        }

        /// <summary>
        /// Buttons on one row share a top coordinate, P.T. The row is taken from the first element
        /// whose text is the name. The result is the first button on that row with the given text,
        /// or null if the row has none. First throws if the name is not shown at all. This takes
        /// the same lock on rig.Isrm that the rig's Shown and Texts take.
        /// </summary>
        static Element Row(Rig rig, string name, string button)
        {
            lock (rig.Isrm)
            {
                var shown = rig.Isrm.Connections.ID(1).ElementList.Cast<Element>().ToList();
                byte top = shown.First(e => e.P.Text == name).P.T;
                return shown.FirstOrDefault(e => e.P.Text == button && e.P.T == top);
            }
        }

        [Fact]
        public void AdminRaceControlsSendTheirCommands()
        {
            Rig rig = Admin();
            rig.Click(1, "restart");
            rig.Click(1, "qualify");
            rig.Click(1, "end");
            // Race control (/rcm) lines are filtered out. The three commands must then appear
            // alone and in click order.
            Assert.Equal(new[] { "/restart", "/qualify", "/end" }, rig.Commands().Where(c => !c.StartsWith("/rcm")));
        }

        [Fact]
        public void AdminUserRowsFollowDriversAndPenalties()
        {
            Rig rig = Admin();
            rig.Click(1, "Users");
            // Each of the six penalty buttons must sit on Ben's row, not just somewhere on the
            // screen.
            foreach (string button in new[] { "DT", "SG", "30", "45", "CL", "SP" })
            {
                Assert.NotNull(Row(rig, "Ben", button));
            }
            // Clicks by ClickID directly, because Click takes the first button with a given text
            // and Ann's row carries the same DT text.
            rig.In(new IS_BTC { UCID = 1, ClickID = Row(rig, "Ben", "DT").P.ClickID });
            Assert.Contains("/p_dt Ben", rig.Commands());
            ButtonStyleFlagsEnum style = Row(rig, "Ben", "DT").P.BStyle;
            rig.In(new IS_PEN { PLID = 12, NewPen = 1 });
            // A penalty packet for Ben flips only the ISB_C1 bit of his DT button.
            Assert.True(Rig.Within(2, () => Row(rig, "Ben", "DT").P.BStyle == (style ^ ButtonStyleFlagsEnum.ISB_C1)));
            rig.In(new IS_PLL { PLID = 11 });
            // When Ann leaves the race her row disappears, while the screen's Back button stays.
            Assert.True(Rig.Within(2, () => rig.Shown(1, "Ann") == null));
            Assert.NotNull(rig.Shown(1, "Back"));
        }

        [Fact]
        public void AdminTypedLapsReachTheCommand()
        {
            Rig rig = Admin();
            // IS_BTT carries text typed into the laps button, and the typed 5 becomes the
            // command's argument.
            rig.In(new IS_BTT { UCID = 1, ClickID = rig.Shown(1, "laps").P.ClickID, Text = "5" });
            Assert.Contains("/laps 5", rig.Commands());
        }

        [Fact]
        public void NascarFlagsFollowTheLeader()
        {
            Rig rig = new Rig("show_agreement=no", "mod_drag=no", "mod_admin=no", "mod_nascar=yes").Start();
            rig.Connect(1, "Ann");
            rig.Connect(2, "Ben");
            rig.Join(11, 1, "Ann");
            rig.Join(12, 2, "Ben");
            // Ann leads at Y 10 m and Ben is second at Y 0; both run at 20 m/s before a three-lap
            // race starts.
            rig.Move(new[] { 11.0, 1, 0, 10, 20 }, new[] { 12.0, 2, 0, 0, 20 });
            rig.Race(3);
            Assert.Contains("^7Warmup", rig.Chat(2));
            Assert.True(Rig.Within(6, () =>
            {
                string[] sent = rig.Commands();
                // Pairs each sent command with the one after it, so each race control line must be
                // followed at once by the /rcm_ply that names its receiver.
                return sent.Zip(sent.Skip(1), (a, b) => a + " " + b).Intersect(new[] { "/rcm ^7You lead the field /rcm_ply Ann", "/rcm ^7Follow Ann /rcm_ply Ben" }).Count() == 2;
            }));
            rig.In(new IS_LAP { PLID = 11, LapsDone = 1 });
            Assert.Contains("^2Green flag", rig.Chat(2));
            // Once the green flag falls, Ben has no fl_behind message queued.
            Assert.DoesNotContain(rig.Isrm.Players.ID(12).Messages.list.Cast<Message>(), m => m.Text == "fl_behind");
            // In a three-lap race, the leader's second lap brings the white flag and the third
            // brings the chequered flag.
            rig.In(new IS_LAP { PLID = 11, LapsDone = 2 });
            Assert.Contains("^7White flag: last lap", rig.Chat(2));
            rig.In(new IS_LAP { PLID = 11, LapsDone = 3 });
            Assert.Contains("^7Chequered flag", rig.Chat(2));
        }

        [Fact]
        public void NascarFollowLinesSkipDriversWhoLeft()
        {
            Rig rig = new Rig("show_agreement=no", "mod_drag=no", "mod_admin=no", "mod_nascar=yes").Start();
            string[] names = { "Ann", "Ben", "Cid", "Dan", "Eve", "Fay", "Gus" };
            for (byte n = 1; n <= 6; n++)
            {
                rig.Connect(n, names[n - 1]);
                rig.Join((byte)(10 + n), n, names[n - 1]);
            }
            // Six drivers, PLIDs 11 to 16, take positions 1 to 6, with Y falling from 90 m to 40
            // m.
            rig.Move(Enumerable.Range(1, 6).Select(n => new[] { 10.0 + n, n, 0, 100 - 10 * n, 20 }).ToArray());
            rig.Race(8);
            // PLIDs 12 to 15 leave, so Fay (PLID 16) ends up right behind Ann.
            for (byte plid = 12; plid <= 15; plid++)
            {
                rig.In(new IS_PLL { PLID = plid });
            }
            rig.Move(new[] { 11.0, 1, 0, 90, 20 }, new[] { 16.0, 2, 0, 40, 20 });
            // Fay's follow message names Ann, the nearest driver still present, and none of those
            // who left.
            Assert.Contains(rig.Isrm.Players.ID(16).Messages.list.Cast<Message>(), m => m.Text == "fl_behind" && (string)m.Thing == "Ann");
            rig.Connect(7, "Gus");
            rig.Join(17, 7, "Gus");
            // A join that comes after the departures must not log an exception.
            Assert.DoesNotContain("Exception", File.ReadAllText("debug.log"));
        }
    }
}
