/*
 * Builds an admin menu of race-control commands plus a per-driver submenu for penalties and
 * spectating. Init must run before In, because it creates UserMenu, which UserMenuInit fills and
 * In refills. Each callback turns its control into a command string for Isrm, built from the
 * control's Name, its Name plus typed text, or its Hidden field.
 */
using System.Timers;
using LfsInSimLib;
using LfsInSimLib.IS_Enums;
using LfsInSimLib.IS_Packets;
using LfsInSimLib.IS_Structs;

namespace ISRM
{
    public class mod_admin : module
    {
        private Menu UserMenu;

        /// <summary>
        /// Sends the button's Name unchanged, so "restart", "qualify" and "end" go to Isrm.Admin_MS
        /// as they are.
        /// </summary>
        private void AdminRC(Control control, Connection connection)
        {
            Isrm.Admin_MS(((SimpleControl)control).Name);
        }

        /// <summary>
        /// The command is the Hidden string set in UserMenuInit, such as "/p_dt " plus the driver's
        /// name, not the button caption.
        /// </summary>
        private void AdminRCH(Control control, Connection connection)
        {
            Isrm.Send_MST(((SimpleControl)control).Hidden);
        }

        /// <summary>
        /// Appends the text this connection typed, read per connection from GetSettings, so a
        /// "laps" box holding 5 sends "laps 5".
        /// </summary>
        private void AdminRCM(Control control, Connection connection)
        {
            Isrm.Admin_MS(((SimpleControl)control).Name + " " + control.GetSettings(connection)["text"]);
        }

        public override void In(object message)
        {
            // Any player join, leave, pit change or penalty makes the per-driver rows stale, so
            // the user menu's rows are rebuilt from Isrm.Players.
            if (message is IS_NPL || message is IS_CNL ||
                message is IS_PLL || message is IS_PLP || message is IS_PEN)
            {
                UserMenuInit();
            }
        }

        public override void Init()
        {
            // The admin menu holds this one UserMenu; later rebuilds refill it in place.
            UserMenu = new Menu("mn_users");
            moduleMenu = new Menu("mn_admin");
            moduleMenu.Add(UserMenu);
            UserMenuInit();
            moduleMenu.Add(new Button("restart", AdminRC));
            moduleMenu.Add(new Button("qualify", AdminRC));
            moduleMenu.Add(new Button("end", AdminRC));
            moduleMenu.Add(new TextBox("laps", AdminRCM));
            moduleMenu.Add(new TextBox("qual", AdminRCM));
        }

        /// <summary>
        /// RemoveRange needs at least one item in UserMenu, since a Count of 0 would give a count
        /// of -1 and throw.
        /// </summary>
        private void UserMenuInit()
        {
            // All rows but the back button at index 0 are dropped, so rows for drivers who left
            // are dropped rather than patched.
            UserMenu.RemoveRange(1, UserMenu.Count - 1);
            foreach (Player player in Isrm.Players)
            {
                Label name;
                Button dt, sg, sp30, sp45, clear, spectate;

                // Each player adds seven items in a fixed order: the name label, then the DT, SG,
                // 30, 45, CL and SP buttons.
                name = new Label(player.PName) { W = 20, L = 20, T = 0, H = 5 };
                dt = new Button("DT", AdminRCH, 0, 5, 5, 5);
                sg = new Button("SG", AdminRCH, 0, 5, 5, 5);
                sp30 = new Button("30", AdminRCH, 0, 5, 5, 5);
                sp45 = new Button("45", AdminRCH, 0, 5, 5, 5);
                clear = new Button("CL", AdminRCH, 0, 5, 5, 5);
                spectate = new Button("SP", AdminRCH, 5, -45, 5, 5);

                dt.Hidden = "/p_dt " + player.PName;
                // Penalty 1 or 2 marks DT, 3 or 4 marks SG, 5 marks 30, 6 marks 45 and 0 marks CL.
                // The XOR flips the ISB_C1 bit, so only the button for the current penalty looks
                // different; a driver with penalty 3 gets only SG flipped.
                if ((player.Penalty == 1) || (player.Penalty == 2))
                {
                    dt.Style ^= ButtonStyleFlagsEnum.ISB_C1;
                }
                sg.Hidden = "/p_sg " + player.PName;
                if ((player.Penalty == 3) || (player.Penalty == 4))
                {
                    sg.Style ^= ButtonStyleFlagsEnum.ISB_C1;
                }
                sp30.Hidden = "/p_30 " + player.PName;
                if (player.Penalty == 5)
                {
                    sp30.Style ^= ButtonStyleFlagsEnum.ISB_C1;
                }
                sp45.Hidden = "/p_45 " + player.PName;
                if (player.Penalty == 6)
                {
                    sp45.Style ^= ButtonStyleFlagsEnum.ISB_C1;
                }
                clear.Hidden = "/p_clear " + player.PName;
                if (player.Penalty == 0)
                {
                    clear.Style ^= ButtonStyleFlagsEnum.ISB_C1;
                }
                // Spectate has no penalty state, so its style is never flipped.
                spectate.Hidden = "/spectate " + player.PName;

                UserMenu.Add(name);
                UserMenu.Add(dt);
                UserMenu.Add(sg);
                UserMenu.Add(sp30);
                UserMenu.Add(sp45);
                UserMenu.Add(clear);
                UserMenu.Add(spectate);
            }
        }
    }
}
