/*
 * Covers the core program through the rig, with the drag and admin modules off unless a test turns
 * them on. The tests cover tracking of connections and players, race state, menus and their
 * redraws, languages, the agreement screen, options, votes, InSim text commands and race control
 * messages. Each test feeds InSim packets through In. It then checks either the ISRM object's
 * lists or what the program sent: buttons (IS_BTN, IS_BFN), chat (IS_MTC) or host commands
 * (IS_MST). Sent is cleared between steps where only the packets of the next step matter.
 */
using System.IO;
using System.Linq;
using System.Threading;
using LfsInSimLib.IS_Enums;
using LfsInSimLib.IS_Packets;
using LfsInSimLib.IS_SubPackets;
using Xunit;

namespace ISRM.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Extra settings are applied after the three defaults and can override them.
        /// </summary>
        static Rig Plain(params string[] settings)
        {
            return new Rig(new[] { "show_agreement=no", "mod_drag=no", "mod_admin=no" }.Concat(settings).ToArray()).Start();
        }

        [Fact]
        public void ConnectionsAndPlayersFollowTheHost()
        {
            Rig rig = Plain();
            ISRM x = rig.Isrm;
            rig.Connect(1, "Ann");
            rig.Connect(2, "Ben");
            rig.Connect(3, "Cid");
            // IS_CNL removes connection 3, and the other two keep their join order.
            rig.In(new IS_CNL { UCID = 3 });
            Assert.Equal(new byte[] { 1, 2 }, x.Connections.Cast<Connection>().Select(c => c.UCID));
            rig.Join(11, 1, "Ann");
            rig.Join(12, 2, "Ben");
            // A rename (IS_CPR) updates both the connection and the player it drives.
            rig.In(new IS_CPR { UCID = 1, PName = "Anna" });
            Assert.Equal("Anna", x.Connections.ID(1).PName);
            Assert.Equal("Anna", x.Players.ID(11).PName);
            Player ben = x.Players.ID(12);
            // IS_PLP removes the player from Players, but rejoining with the same PLID brings back
            // the same object.
            rig.In(new IS_PLP { PLID = 12 });
            Assert.Null(x.Players.ID(12));
            rig.Join(12, 2, "Ben");
            Assert.Same(ben, x.Players.ID(12));
            // IS_TOC moves the player to connection 1 and points its Conn there.
            rig.In(new IS_TOC { PLID = 12, OldUCID = 2, NewUCID = 1 });
            Assert.True(x.Connections.ID(1).Players.Contains(ben));
            Assert.False(x.Connections.ID(2).Players.Contains(ben));
            Assert.Same(x.Connections.ID(1), ben.Conn);
            // IS_PLL removes the player.
            rig.In(new IS_PLL { PLID = 11 });
            Assert.Null(x.Players.ID(11));
        }

        [Fact]
        public void RaceStateFollowsCarsLapsPenaltiesAndSessions()
        {
            Rig rig = Plain();
            ISRM x = rig.Isrm;
            rig.Connect(1, "Ann");
            rig.Connect(2, "Ben");
            rig.Join(11, 1, "Ann");
            rig.Join(12, 2, "Ben");
            rig.Race(5);
            Assert.Equal(SessionType.Race, x.Session);
            Assert.Equal(5, x.Laps);
            // Ann is second at Y 5 m and Ben is first at Y 9 m. Coordinates are kept in units of
            // 1/65536 metre.
            rig.Move(new[] { 11.0, 2, 0, 5, 0 }, new[] { 12.0, 1, 0, 9, 0 });
            Assert.Equal(5 * 65536, x.Players.ID(11).Y);
            // Positions is indexed by race position: index 0 holds 0, position 1 holds Ben's PLID
            // 12 and position 2 holds Ann's 11.
            Assert.Equal(new object[] { (byte)0, (byte)12, (byte)11 }, x.Positions.ToArray());
            // LapsDone follows only the leader. Ann's lap 2 leaves it at 0, while Ben's lap 1 sets
            // it to 1.
            rig.In(new IS_LAP { PLID = 11, LapsDone = 2 });
            Assert.Equal(0, x.LapsDone);
            rig.In(new IS_LAP { PLID = 12, LapsDone = 1 });
            Assert.Equal(1, x.LapsDone);
            rig.In(new IS_PEN { PLID = 11, NewPen = 3 });
            Assert.Equal(3, x.Players.ID(11).Penalty);
            // IS_STA with qualifying minutes gives Qual, and with no laps and no qualifying it
            // gives Practice. TINY_REN then sets the session to Nothing.
            rig.In(new IS_STA { QualMins = 10, RaceLaps = new RaceLaps(0) });
            Assert.Equal(SessionType.Qual, x.Session);
            rig.In(new IS_STA { RaceLaps = new RaceLaps(0) });
            Assert.Equal(SessionType.Practice, x.Session);
            rig.In(new IS_TINY { SubT = IS_TINYTypeEnum.TINY_REN });
            Assert.Equal(SessionType.Nothing, x.Session);
        }

        [Fact]
        public void MenuShowsOnRequestAndUserClearHidesIt()
        {
            Rig rig = Plain();
            rig.Connect(1, "Ann", admin: true);
            rig.Connect(2, "Ben");
            // Admins see Options in the menu, while Ben, who is not an admin, gets About but no
            // Options.
            rig.Menu(1);
            rig.Menu(2);
            Assert.NotNull(rig.Shown(1, "Options"));
            Assert.NotNull(rig.Shown(2, "About"));
            Assert.Null(rig.Shown(2, "Options"));
            // BFN_USER_CLEAR from the user turns the menu off and empties the connection's element
            // list.
            rig.In(new IS_BFN { UCID = 1, SubT = IS_BFNTypeEnum.BFN_USER_CLEAR });
            Assert.False(rig.Isrm.Connections.ID(1).ShowMenu);
            Assert.Empty(rig.Texts(1));
        }

        [Fact]
        public void RedrawSendsOnlyChangesAndSubmenusGoBack()
        {
            Rig rig = new Rig("show_agreement=no", "mod_admin=no").Start();
            rig.Connect(1, "Ann", admin: true);
            rig.Menu(1);
            // Records the lights button's ClickID. Clear then drops everything sent so far, so
            // only the redraw is seen next.
            byte light = rig.Shown(1, "^0•   •   •").P.ClickID;
            rig.Clear();
            rig.Click(1, "Options");
            // Only the four new Options buttons are sent. The lights button keeps its ClickID and
            // is not resent, and About is removed with a single BFN_DEL_BTN.
            Assert.Equal(new[] { "Back", "Show agreement", "Show help", "Voting" }, rig.All<IS_BTN>().Select(b => b.Text).OrderBy(t => t));
            Assert.Equal(light, rig.Shown(1, "^0•   •   •").P.ClickID);
            IS_BFN deleted = Assert.Single(rig.All<IS_BFN>());
            Assert.Equal(IS_BFNTypeEnum.BFN_DEL_BTN, deleted.SubT);
            Assert.DoesNotContain(rig.Texts(1), t => t == "About");
            rig.Clear();
            // A click on the deleted ClickID is ignored: nothing is redrawn and Back is still
            // shown.
            rig.In(new IS_BTC { UCID = 1, ClickID = deleted.ClickID });
            Assert.NotNull(rig.Shown(1, "Back"));
            Assert.Empty(rig.All<IS_BTN>());
            // Back returns to the main menu, which shows About.
            rig.Click(1, "Back");
            Assert.NotNull(rig.Shown(1, "About"));
        }

        [Fact]
        public void PickerSetsTheLanguageAndTheMenuButtonCyclesIt()
        {
            // Writes an FR.resx next to the copied EN.resx, holding only the language name and the
            // welcome text.
            Rig rig = new Rig(write =>
            {
                using (var w = write("FR.resx"))
                {
                    w.AddResource("mn_cur_lang", "Francais");
                    w.AddResource("mn_welcome", "Bienvenue, {0}!");
                }
            }, "show_agreement=no", "mod_drag=no", "mod_admin=no").Start();
            rig.Connect(1, "Ann");
            // A new connection is shown the language picker, which includes the English button.
            Assert.NotNull(rig.Shown(1, "English"));
            rig.Click(1, "Francais");
            Connection ann = rig.Isrm.Connections.ID(1);
            Assert.Equal("FR", ann.Lingo.Name);
            Assert.Null(rig.Shown(1, "English"));
            // The welcome uses FR's format, with the player name filling {0}.
            Assert.Contains("Bienvenue, Ann!", rig.Chat(1));
            rig.Menu(1);
            Assert.NotNull(rig.Shown(1, "About"));
            // In the menu, the language button shows the current language, and a click moves on to
            // the next one, here back to EN.
            rig.Click(1, "Francais");
            Assert.Equal("EN", ann.Lingo.Name);
            Assert.NotNull(rig.Shown(1, "English"));
        }

        [Fact]
        public void AgreementShowsOkOnlyAfterItsTimeAndSpectatesEarlyDrivers()
        {
            // agreement_time=1 holds back the OK button for about a second.
            Rig rig = new Rig("agreement_time=1", "mod_drag=no", "mod_admin=no").Start();
            rig.Connect(1, "Ann");
            Assert.NotNull(rig.Shown(1, "Server rules"));
            Assert.Null(rig.Shown(1, "OK"));
            // A driver who joins before accepting is sent to spectate.
            rig.Join(11, 1, "Ann");
            Assert.Contains("/spec Ann", rig.Commands());
            // OK appears within three seconds, and clicking it closes the rules and leaves the
            // normal menu.
            Assert.True(Rig.Within(3, () => rig.Shown(1, "OK") != null));
            rig.Click(1, "OK");
            Assert.Null(rig.Shown(1, "Server rules"));
            rig.Menu(1);
            Assert.NotNull(rig.Shown(1, "About"));
        }

        [Fact]
        public void HelpOpensTheAgreementOnce()
        {
            Rig rig = Plain();
            rig.Connect(1, "Ann", admin: true);
            rig.Menu(1);
            // The Help button stays hidden until Show help is turned on in Options.
            Assert.Null(rig.Shown(1, "Help"));
            rig.Click(1, "Options");
            rig.Click(1, "Show help");
            rig.Click(1, "Back");
            // Two clicks on Help still leave one screen on the stack and one rules text.
            rig.Click(1, "Help");
            rig.Click(1, "Help");
            Assert.Single(rig.Isrm.Connections.ID(1).Screen);
            Assert.Single(rig.Texts(1), t => t == "Server rules");
        }

        [Fact]
        public void LongAgreementScrollsAPageAtATime()
        {
            Rig rig = new Rig(write =>
            {
                // Overwrites the copied EN.resx with a 30-line agreement, so the text needs more
                // than one page.
                using (var w = write("EN.resx"))
                {
                    w.AddResource("mn_cur_lang", "English");
                    w.AddResource("mn_agreement", string.Join("\n", Enumerable.Range(1, 30).Select(i => "line " + i)));
                }
            }, "mod_drag=no", "mod_admin=no").Start();
            rig.Connect(1, "Ann");
            rig.Click(1, "Џ");
            Assert.NotNull(rig.Shown(1, "line 1"));
            Assert.Null(rig.Shown(1, "line 13"));
            rig.Click(1, "ђ");
            Assert.NotNull(rig.Shown(1, "line 13"));
            Assert.Null(rig.Shown(1, "line 1"));
            rig.Click(1, "Џ");
            Assert.NotNull(rig.Shown(1, "line 1"));
        }

        [Fact]
        public void OptionCheckboxesFlipTheirSettingAndHighlight()
        {
            // agreement_time=0 and voting=no are the starting values that the checkbox clicks then
            // flip.
            Rig rig = new Rig("agreement_time=0", "voting=no", "mod_drag=no", "mod_admin=no").Start();
            rig.Connect(1, "Ann", admin: true);
            rig.Menu(1);
            rig.Click(1, "Options");
            foreach (string option in new[] { "Show agreement", "Show help", "Voting" })
            {
                ButtonStyleFlagsEnum before = rig.Shown(1, option).P.BStyle;
                rig.Click(1, option);
                // Each click toggles only the ISB_C1 bit of that option's button.
                Assert.Equal(before ^ ButtonStyleFlagsEnum.ISB_C1, rig.Shown(1, option).P.BStyle);
            }
            rig.Connect(2, "Ben");
            // Show agreement is now off, so Ben gets no rules screen.
            Assert.Null(rig.Shown(2, "Server rules"));
            rig.Click(1, "Back");
            Assert.NotNull(rig.Shown(1, "Help"));
            rig.In(new IS_VTN { UCID = 2, Action = VoteEnum.VOTE_RESTART });
            // Voting is now on, so Ben's restart vote is not cancelled.
            Assert.DoesNotContain(rig.All<IS_TINY>(), t => t.SubT == IS_TINYTypeEnum.TINY_VTC);
        }

        [Fact]
        public void RestartVotesOfUsersAreCancelledWhileVotingIsOff()
        {
            Rig rig = Plain("voting=no");
            rig.Connect(1, "Ann", admin: true);
            rig.Connect(2, "Ben");
            // With voting off, an admin's vote stands. Only the plain user's vote draws a single
            // TINY_VTC cancel.
            rig.In(new IS_VTN { UCID = 1, Action = VoteEnum.VOTE_RESTART });
            Assert.DoesNotContain(rig.All<IS_TINY>(), t => t.SubT == IS_TINYTypeEnum.TINY_VTC);
            rig.In(new IS_VTN { UCID = 2, Action = VoteEnum.VOTE_RESTART });
            Assert.Single(rig.All<IS_TINY>(), t => t.SubT == IS_TINYTypeEnum.TINY_VTC);
        }

        [Fact]
        public void InsimMessagesAnswerPositionAndWriteDebugForAdmins()
        {
            Rig rig = Plain();
            rig.Connect(1, "Ann", admin: true);
            rig.Connect(2, "Ben");
            rig.Join(11, 1, "Ann");
            // Ann is at X 3 m and Y 4 m. The reply gives raw units: 3 × 65536 = 196608 and 4 ×
            // 65536 = 262144.
            rig.Move(new[] { 11.0, 1, 3, 4, 0 });
            rig.In(new IS_III { UCID = 1, Msg = "position" });
            Assert.Contains("X:196608 Y:262144 Z:0", rig.Chat(1));
            // The debug request writes to debug.log only when it comes from an admin.
            rig.In(new IS_III { UCID = 2, Msg = "debug" });
            Assert.DoesNotContain("triggered by admin", File.ReadAllText("debug.log"));
            rig.In(new IS_III { UCID = 1, Msg = "debug" });
            Assert.Contains("triggered by admin", File.ReadAllText("debug.log"));
        }

        [Fact]
        public void RaceControlMessagesRotateExpireAndClear()
        {
            Rig rig = Plain();
            rig.Connect(1, "Ann");
            rig.Join(11, 1, "Ann");
            rig.Connect(2, "Ben");
            rig.Join(12, 2, "Ben");
            MessageSystem messages = rig.Isrm.Players.ID(11).Messages;
            MessageSystem others = rig.Isrm.Players.ID(12).Messages;
            // The text reaches chat at once, and both players' lists empty within seven seconds.
            // The counts that follow expect two /rcm Twice lines per player, with each player
            // named twice by /rcm_ply.
            rig.Isrm.Broadcast(new Message("Twice", 8, 2));
            Assert.Contains("Twice", rig.Chat(1));
            Assert.True(Rig.Within(7, () => messages.list.Count == 0 && others.list.Count == 0));
            string[] sent = rig.Commands();
            Assert.Equal(4, sent.Count(c => c == "/rcm Twice"));
            Assert.Equal(2, sent.Count(c => c == "/rcm_ply Ann"));
            Assert.Equal(2, sent.Count(c => c == "/rcm_ply Ben"));
            messages.Add(new Message("a1", 1));
            messages.Add(new Message("b1", 2));
            messages.Add(new Message("a2", 1));
            // a2 is placed before b1 although it was added after it, so it sits with the other
            // value-1 entry.
            Assert.Equal(new[] { "a1", "a2", "b1" }, messages.list.Cast<Message>().Select(m => m.Text));
            // Broadcasting an empty text with value 1 removes both value-1 entries and leaves only
            // b1.
            rig.Isrm.Broadcast(new Message("", 1));
            Assert.Equal(new[] { "b1" }, messages.list.Cast<Message>().Select(m => m.Text));
            // After Ann leaves, the pause lets packets already under way arrive before Clear. For
            // the next 2.5 s, no more lines are sent to her.
            rig.In(new IS_PLL { PLID = 11 });
            Thread.Sleep(300);
            rig.Clear();
            Thread.Sleep(2500);
            Assert.DoesNotContain("/rcm_ply Ann", rig.Commands());
            // A driver's timer and another sender at once: each text stays with its own driver.
            rig.Clear();
            Player ben = rig.Isrm.Players.ID(12);
            // The barrier starts both loops together, so their 20000 calls each overlap.
            Barrier together = new Barrier(2);
            Thread timer = new Thread(() => { together.SignalAndWait(); for (int n = 0; n < 20000; n++) rig.Isrm.Send_RCM("Ben", ben); });
            timer.Start();
            together.SignalAndWait();
            for (int n = 0; n < 20000; n++) rig.Isrm.Send_RCM("All", null);
            timer.Join();
            sent = rig.Commands();
            // Commands come in pairs: /rcm Ben must be followed by /rcm_ply Ben, and the other
            // text by /rcm_all, so no pair is split by the other thread.
            for (int n = 0; n < sent.Length; n += 2)
            {
                Assert.Equal(sent[n] == "/rcm Ben" ? "/rcm_ply Ben" : "/rcm_all", sent[n + 1]);
            }
        }
    }
}
