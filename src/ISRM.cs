/*
 * Runs race control for an InSim host. The constructor sends the init packet and requests the
 * connection, player, grid and state lists. It also loads languages from .resx files and builds
 * the shared menu, language picker and agreement screen. Each incoming packet passes through In,
 * which updates the connection, player, pits, track and node state under a lock and then hands the
 * packet to every loaded module. Buttons are rebuilt per connection by ScreenDraw, both after
 * button events and on a 200 ms timer; unchanged buttons keep their click IDs and stale ones are
 * deleted. All outgoing packets go through the Out delegate, and chat and race-control text is
 * localized through Parse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.IO;
using System.Configuration;
using System.Timers;
using LfsInSimLib.IS_SubPackets;
using LfsInSimLib.IS_Packets;
using LfsInSimLib.IS_Enums;

namespace ISRM
{
    /// <summary>
    /// Holds the state that modules share; each module reaches it through the Parent field that
    /// LoadModule sets.
    /// </summary>
    public class ISRM
    {
        public string Car;
        /// <summary>
        /// After the constructor the default language sits at index 0, so it is the first picker
        /// button and the point where ChangeLanguage's cycle wraps back to.
        /// </summary>
        private List<Language> Languages = new List<Language>();
        /// <summary>
        /// Drivers currently on track; a driver who goes to the pits (IS_PLP) is moved to
        /// PlayersPits and comes back here when a later IS_NPL names the same PLID.
        /// </summary>
        public pList Players = new pList();
        public pList PlayersPits = new pList();
        public cList Connections = new cList();
        /// <summary>
        /// PLIDs in race order, rebuilt by StateUpdate; the IS_LAP handler treats the PLID at
        /// position 1 as the leader.
        /// </summary>
        public PosList Positions = new PosList();
        /// <summary>
        /// Controls drawn for every connection, on top of each connection's own Screen;
        /// ScreenDraw() drops any that are older than their Expire.
        /// </summary>
        public List<Control> Screen = new List<Control>();
        public string Track;
        /// <summary>
        /// Static so that static Parse can fall back to it when a key is missing from a
        /// connection's language.
        /// </summary>
        public static Language DefaultLanguage;
        public string Product;
        public SessionType Session;
        public int Laps;
        public int Quals;
        public int LapsDone;
        public byte Weather;
        public IS_RSTFlagsEnum Flags;
        public WindEnum Wind;
        public ushort NumNodes;
        public Menu MainMenu;
        public List<module> Modules = new List<module>();
        /// <summary>
        /// Last ID handed out by GetID; 0 never comes out of it.
        /// </summary>
        public byte MessageIDs = 0;
        /// <summary>
        /// These SBool objects are shared with the option checkboxes built in the constructor, so
        /// toggling a checkbox changes the setting that the code reads.
        /// </summary>
        private SBool ShowAgreement = new SBool(false);
        private SBool ShowHelp = new SBool(false);
        private SBool VotingFlag = new SBool(false);
        /// <summary>
        /// Seconds a new connection must wait before the OK button appears; 0 marks new connections
        /// as agreed at once.
        /// </summary>
        private int AgreementTime;
        /// <summary>
        /// The agreement text with its OK button; it is added to a connection's own Screen and
        /// removed again by Agree.
        /// </summary>
        private Cancellor Agreement;
        /// <summary>
        /// One button per language, shown to new connections when more than one language is loaded.
        /// </summary>
        private Bunch LanguagePicker = new Bunch();
        private OutDelegate Out;
        private System.Timers.Timer RedrawTimer = new System.Timers.Timer(200);
        /// <summary>
        /// Taken by In, Tick and Send_RCM, so packet handling, timed redraws and race-control
        /// sequences never interleave.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Raw node index of the finish line; the split fields below are stored relative to it by
        /// ConvertNode.
        /// </summary>
        private ushort Finish;
        private ushort Split1;
        private ushort Split2;
        private ushort Split3;
        /// <summary>
        /// Sends the InSim init packet first, so the host accepts the TINY requests that follow.
        /// The replies to those requests then arrive through In and fill the connection, player,
        /// grid and state data.
        /// </summary>
        public ISRM( OutDelegate newOut, string pw)
        {

            // Name of the language file, without extension, that becomes DefaultLanguage.
            string def = "EN";
            Out = newOut;
            IS_ISI isi = new IS_ISI();
            isi.ReqI = 5;
            isi.UDPPort = 0;
            isi.Flags = IS_ISIFlagsEnum.ISF_MCI;
            isi.Prefix = 0;
            // Multi-car info packets are requested (ISF_MCI) at this interval in milliseconds and
            // feed Update through the IS_MCI handler.
            isi.Interval = 50;
            isi.Admin = pw;
            isi.IName = "ISRM";
            Out.Invoke(isi);
            IS_TINY tiny = new IS_TINY();
            tiny.ReqI = 5;
            tiny.SubT = IS_TINYTypeEnum.TINY_NCN;
            Out.Invoke(tiny);
            // The same packet object is reused, so only SubT changes between the four requests.
            tiny.ReqI = 5;
            tiny.SubT = IS_TINYTypeEnum.TINY_NPL;
            Out.Invoke(tiny);
            tiny.ReqI = 5;
            tiny.SubT = IS_TINYTypeEnum.TINY_REO;
            Out.Invoke(tiny);
            tiny.ReqI = 5;
            tiny.SubT = IS_TINYTypeEnum.TINY_RST;
            Out.Invoke(tiny);
            // Settings are read from the application config; agreement_time is read with
            // Convert.ToInt32, so a missing value gives 0.
            ShowAgreement.isTrue = SConvert.ToBoolean(ConfigurationManager.AppSettings["show_agreement"]);
            AgreementTime = Convert.ToInt32(ConfigurationManager.AppSettings["agreement_time"]);
            VotingFlag.isTrue = SConvert.ToBoolean(ConfigurationManager.AppSettings["voting"]);
            // Each .resx file in the Language folder, relative to the working directory, is one
            // language, named after its file: EN.resx gives the name EN.
            DirectoryInfo LINFO = new DirectoryInfo("Language");
            Language add;
            ResXResourceReader reader;
            foreach (FileInfo f in LINFO.GetFiles("*.resx"))
            {
                add = new Language();
                reader = new ResXResourceReader(f.FullName);
                foreach (System.Collections.DictionaryEntry o in reader)
                {
                    add.Add(o.Key, o.Value);
                }
                reader.Close();
                add.Name = f.Name.Replace(f.Extension, "");
                if (add.Name == def)
                {
                    DefaultLanguage = add;
                }
                // The mn_cur_lang string is the label shown on this language's picker button, and
                // LangClick matches a clicked button against it.
                add.FullName = (string)add["mn_cur_lang"];
                Languages.Add(add);
            }
            // Removes the default language from its load position and reinserts it at the front.
            Languages.Remove(DefaultLanguage);
            Languages.Insert(0, DefaultLanguage);
            foreach (Language l in Languages)
            {
                int h = Languages.IndexOf(l);
                // Only the third argument depends on the index h, stepping by 15 per language: 60
                // for the first, 75 for the second, and so on.
                Button b = new Button(l.FullName, new ControlDelegate(this.LangClick), 60 + h * 15, 70, 15, 50);
                LanguagePicker.List.Add(b);
            }
            MainMenu = new Menu("mn_menu");
            Menu options = new Menu("mn_options");
            // The options submenu is drawn only for connections that Control.IsAdmin accepts.
            options.Draw = new DrawDecider(Control.IsAdmin);
            options.Add(new CheckBox(ShowAgreement, "mn_showagr"));
            options.Add(new CheckBox(ShowHelp, "mn_showhelp"));
            options.Add(new CheckBox(VotingFlag, "mn_voting"));
            MainMenu.Add(options);
            Button help = new Button("mn_help", new ControlDelegate(this.ViewHelp));
            // Ties the help button's drawing to the ShowHelp flag, which admins can toggle in the
            // options menu.
            help.DrawSBool(ShowHelp);
            MainMenu.Add(help);
            Button Agree = new Button("mn_ok", new ControlDelegate(this.Agree), 170, 80, 20, 40);
            // The OK button is not drawn until AgreeWait holds, so the agreement can't be
            // dismissed before the configured wait.
            Agree.Draw = new DrawDecider(AgreeWait);
            Agreement = new Cancellor(new MultiLabel("mn_agreement", 40, 50, 120, 110, 10, 10), Agree);
        }
        /// <summary>
        /// Sends a host command by prefixing a slash; Send_MST's 63-character cut counts the slash
        /// too.
        /// </summary>
        public void Admin_MS(string str)
        {
            Send_MST(("/" + str));
        }
        /// <summary>
        /// After this, the next ScreenDraw deletes the agreement buttons, and IS_BFN requests start
        /// opening the menu for this connection.
        /// </summary>
        private void Agree(Control control, Connection connection)
        {
            connection.Agree = true;
            connection.Screen.Remove(Agreement);
        }
        /// <summary>
        /// With agreement_time 30, a connection that joined at 12:00:00 sees the OK button on the
        /// first 200 ms redraw after 12:00:30. With show_agreement off, the button is drawn at
        /// once.
        /// </summary>
        private bool AgreeWait(Connection connection)
        {
            return ((DateTime.Now - connection.Connected) > TimeSpan.FromSeconds(AgreementTime)) || ShowAgreement.isTrue == false;
        }
        public void Broadcast(Message m)
        {
            // ID 0 marks a chat-only message. Any other ID replaces the player's stored message
            // with that same ID; each player gets its own copy, so each counts down its own Expire.
            if (m.ID != 0)
            {
                foreach (Player p in Players)
                {
                    p.Messages.Replace(new Message(m.Text, m.ID, m.Expire, m.Thing));
                }
            }
            // A message with empty text only updates the players' stored messages and sends no
            // chat.
            if (m.Text.Length > 0)
            {
                Send_MTC(m);
            }
        }
        /// <summary>
        /// Uses ID 0, so the text goes only to chat and no player's stored messages change.
        /// </summary>
        public void Broadcast(string str)
        {
            Broadcast(new Message(str,0));
        }
        /// <summary>
        /// Cycles through the languages in list order. With three languages, index 2 gives (2+1)%3
        /// = 0, back to the default, and a language not in the list (IndexOf -1) also gives 0.
        /// </summary>
        private void ChangeLanguage(Control control, Connection connection)
        {
            int Now = ((Languages.IndexOf(connection.Lingo) + 1) % Languages.Count);
            connection.Lingo = Languages[Now];
        }
        /// <summary>
        /// Makes a node index relative to the finish line. Adding NumNodes keeps the sum
        /// non-negative before the modulo: with NumNodes 500 and Finish 400, node 100 becomes
        /// (100+500-400)%500 = 200.
        /// </summary>
        private void ConvertNode(ref ushort node)
        {
            node = (ushort) ((node + NumNodes - Finish) % NumNodes);
        }
        /// <summary>
        /// Appends one record as one line, with fields joined by apostrophes. Any apostrophe inside
        /// a field becomes a backtick so that FileRead's split gives back the same field count: the
        /// fields a and b'c are written as a'b`c.
        /// </summary>
        public static void FileAdd(string[] x, string path)
        {
            StreamWriter SW = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write));
            for (int i = 0; i < x.Length; i++)
            {
                string item = x[i];
                SW.Write(item.Replace("'", "`"));
                if (i != (x.Length - 1))
                {
                    SW.Write("'");
                }
            }
            SW.WriteLine();
            SW.Close();
        }
        /// <summary>
        /// Appends to List without clearing it. A missing file is created empty (OpenOrCreate),
        /// blank lines are skipped, and each other line is split on apostrophes into one record.
        /// </summary>
        public static void FileRead(List<string[]> List, string path)
        {
            string ins;
            StreamReader SR = new StreamReader(new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read));
            while ((ins = SR.ReadLine()) != null)
            {
                if (ins.Length > 0)
                {
                    List.Add(ins.Split("'".ToCharArray()));
                }
            }
            SR.Close();
        }
        /// <summary>
        /// Rewrites the whole file (FileMode.Create truncates it) in the same format as FileAdd,
        /// one line per record.
        /// </summary>
        public static void FileWrite(List<string[]> List, string path)
        {
            StreamWriter SW = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write));
            foreach (string[] x in List)
            {
                for (int i = 0; i < x.Length; i++)
                {
                    string item = x[i];
                    SW.Write(item.Replace("'", "`"));
                    if (i != (x.Length - 1))
                    {
                        SW.Write("'");
                    }
                }
                SW.WriteLine();
            }
            SW.Close();
        }
        public byte GetID()
        {
            // IDs wrap from 255 back to 1: 0 is the chat-only ID used by Broadcast.
            MessageIDs++;
            if (MessageIDs == 0)
            {
                MessageIDs++;
            }
            return (MessageIDs);
        }
        /// <summary>
        /// Modules are compared by ToString, the same text that Init lists in the about menu.
        /// </summary>
        public bool HasModule(string s)
        {
            foreach (module m in Modules)
            {
                if (m.ToString() == s)
                {
                    return (true);
                }
            }
            return (false);
        }
        /// <summary>
        /// If a handler or a module throws, StartDebug logs the exception and it goes no further.
        /// The modules after that point miss this packet, but later packets are still handled.
        /// </summary>
        public void In(object message)
        {
            lock (locker)
            {
                try
                {
                    // The version reply to the init packet's request is what starts Init, so the
                    // timer and modules start only once the host has answered.
                    if (message is IS_VER)
                    {
                        IS_VER i = (IS_VER)message;
                        Product = i.Product;
                        Init();
                    }
                    // A race start carries node data as well as track data, so the players are
                    // reset and the split nodes recomputed here. IS_STA below only refreshes the
                    // track and session.
                    if (message is IS_RST)
                    {
                        IS_RST i = (IS_RST)message;
                        UpdateTrackInfo(i.RaceLaps, i.QualMins, i.Track, i.Weather, i.Wind);
                        UpdateNodeInfo(i.NumNodes, i.Split1, i.Split2, i.Split3, i.Finish);
                    }
                    if (message is IS_STA)
                    {
                        IS_STA i = (IS_STA)message;
                        UpdateTrackInfo(i.RaceLaps, i.QualMins, i.Track, i.Weather, i.Wind);
                    }
                    if (message is IS_NCN)
                    {
                        IS_NCN i = (IS_NCN)message;
                        // Duplicate announcements of a known UCID, such as from the TINY_NCN
                        // reply, are ignored.
                        if (Connections.ID(i.UCID) == null)
                        {
                            Connection add = new Connection(i.UCID, i.UName, i.PName, i.Admin, DefaultLanguage);
                            Connections.Add(add);
                            add.CurrentMenu = MainMenu;
                            // With a single language there is nothing to pick, so LangClick with a
                            // null control skips selection and only adds the agreement screen when
                            // it is enabled.
                            if (Languages.Count > 1)
                            {
                                add.Screen.Add(LanguagePicker);
                            }
                            else
                            {
                                LangClick(null, add);
                            }
                            // With agreement off or a zero wait the connection counts as agreed at
                            // once, so its drivers are never spectated and the menu opens on
                            // request.
                            if ((ShowAgreement.isTrue == false) || AgreementTime == 0)
                            {
                                add.Agree = true;
                            }
                            ScreenDraw(add);
                        }
                    }
                    if (message is IS_NPL)
                    {
                        IS_NPL i = (IS_NPL)message;
                        // A PLID already on track, as in the TINY_NPL reply, is only taken out of
                        // the pits list. A PLID in the pits is a driver rejoining and keeps its
                        // Player object. Any other PLID is a new driver.
                        if (Players.ID(i.PLID) != null)
                        {
                            PlayersPits.RemoveID(i.PLID);
                        }
                        else if (PlayersPits.ID(i.PLID) != null)
                        {
                            Player end = PlayersPits.ID(i.PLID);
                            Players.Add(end);
                            PlayersPits.RemoveID(i.PLID);
                        }
                        else
                        {
                            Player newPlayer = new Player(Connections.ID(i.UCID), i.PLID, i.PName, this);
                            Players.Add(newPlayer);
                            Connections.ID(i.UCID).Players.Add(newPlayer);
                            if (Connections.ID(i.UCID).Agree == false)
                            {
                                // Drivers of connections that have not yet agreed are sent back to
                                // spectate by name through a host command.
                                Admin_MS("spec " + newPlayer.PName);
                            }
                        }
                    }
                    if (message is IS_PLL)
                    {
                        IS_PLL i = (IS_PLL)message;
                        // The driver has left for good: its race-control messages stop, and no
                        // connection keeps it.
                        Player gone = Players.ID(i.PLID) ?? PlayersPits.ID(i.PLID);
                        if (gone != null)
                        {
                            gone.Messages.Stop();
                            gone.Conn.Players.Remove(gone);
                        }
                        Players.RemoveID(i.PLID);
                        PlayersPits.RemoveID(i.PLID);
                    }
                    if (message is IS_CNL)
                    {
                        IS_CNL i = (IS_CNL)message;
                        // Only the connection is removed here; its players stay in Players until
                        // their own IS_PLL.
                        Connections.RemoveID(i.UCID);
                    }
                    if (message is IS_CPR)
                    {
                        IS_CPR i = (IS_CPR)message;
                        Connection c = Connections.ID(i.UCID);
                        // A rename reaches both the connection and its Plyr, so messages that use
                        // either name stay in step.
                        if (c.Plyr != null)
                        {
                            c.Plyr.PName = i.PName;
                        }
                        c.PName = i.PName;
                    }
                    if (message is IS_TOC)
                    {
                        IS_TOC i = (IS_TOC)message;
                        // On a takeover the Player object moves from the old connection to the new
                        // one. Conn is repointed so that Send_RCM parses text in the new
                        // connection's language.
                        Player p = Connections.ID(i.OldUCID).Players.ID(i.PLID);
                        Connections.ID(i.OldUCID).Players.Remove( p);
                        Connections.ID(i.NewUCID).Players.Add(p);
                        p.Conn = Connections.ID(i.NewUCID);
                    }
                    if (message is IS_PLP)
                    {
                        IS_PLP i = (IS_PLP)message;
                        // The driver is added to the pits list only if it is on track and not
                        // already there; either way it leaves Players.
                        if ((Players.ID(i.PLID) != null) && (PlayersPits.ID(i.PLID) == null))
                        {
                            PlayersPits.Add(Players.ID(i.PLID));
                        }
                        Players.RemoveID(i.PLID);
                    }
                    if (message is IS_MCI)
                    {
                        IS_MCI i = (IS_MCI)message;
                        // Only the first NumC entries of Info are read.
                        for (int q = 0; q < i.NumC; q++)
                        {
                            Update(i.Info[q]);
                        }
                    }
                    if (message is IS_PEN)
                    {
                        IS_PEN i = (IS_PEN)message;
                        Players.ID(i.PLID).Penalty = i.NewPen;
                    }
                    if (message is IS_LAP)
                    {
                        IS_LAP i = (IS_LAP)message;
                        // Only the leader's laps set LapsDone, so it tracks the race's lap and not
                        // each driver's.
                        if (Positions.PLID(i.PLID) == 1)
                        {
                            UpdateLap(i.LapsDone);
                        }
                    }
                    if (message is IS_III)
                    {
                        IS_III i = (IS_III)message;
                        string m = "";
                        // Logs each character code of the hidden message in parentheses, so hi
                        // prints as (104)(105).
                        for (int q = 0; q < i.Msg.Length; q++)
                        {
                            m = (m + "(" + (int)i.Msg[q] + ")");
                        }
                        Console.WriteLine(m);
                        Connection c =  Connections.ID(i.UCID);
                        // An admin typing debug writes a debug.log entry with a made-up exception;
                        // nothing is thrown.
                        if (c.Admin && (i.Msg == "debug"))
                        {
                            StartDebug(new Exception("Exception triggered by admin."));
                        }
                        if (c.Players.Count > 0)
                        {
                            if (i.Msg == "position")
                            {
                                Send_MTC(String.Format("X:{0} Y:{1} Z:{2}", c.Plyr.X, c.Plyr.Y, c.Plyr.Z), c);
                            }
                        }
                    }
                    if (message is IS_VTN)
                    {
                        IS_VTN i = (IS_VTN)message;
                        // A restart vote by a non-admin is cancelled with TINY_VTC while voting is
                        // turned off.
                        if ((i.Action == VoteEnum.VOTE_RESTART) && (VotingFlag.isTrue == false) && (Connections.ID(i.UCID).Admin == false))
                        {
                            IS_TINY tiny = new IS_TINY();
                            tiny.SubT = IS_TINYTypeEnum.TINY_VTC;
                            Out.Invoke(tiny);
                        }
                    }
                    if (message is IS_TINY)
                    {
                        IS_TINY i = (IS_TINY)message;
                        if (i.SubT == IS_TINYTypeEnum.TINY_REN)
                        {
                            Session = SessionType.Nothing;
                        }
                    }
                    if (message is IS_BFN)
                    {
                        IS_BFN i = (IS_BFN)message;
                        Connection c = Connections.ID(i.UCID);
                        // The menu opens on request only after the connection has agreed; a clear
                        // request toggles it for agreed connections.
                        if ((i.SubT == IS_BFNTypeEnum.BFN_REQUEST) && c.Agree)
                        {
                            c.ShowMenu = true;
                        }
                        if ((i.SubT == IS_BFNTypeEnum.BFN_CLEAR) || (i.SubT == IS_BFNTypeEnum.BFN_USER_CLEAR))
                        {
                            if (c.Agree) 
                            {
                                c.ShowMenu = !c.ShowMenu;
                            }
                            // The host has already removed this user's buttons, so the list of
                            // sent buttons is emptied, and the redraw sends every button again
                            // with fresh click IDs.
                            c.ElementList.Clear();
                        }
                        ScreenDraw();
                    }
                    if (message is IS_BTC)
                    {
                        IS_BTC i = (IS_BTC)message;
                        Connection c = Connections.ID(i.UCID);
                        // Clicks are matched by ClickID against the buttons last sent to this
                        // connection; a click on a button that has already been replaced is
                        // ignored.
                        Element e = c.ElementList.ID(i.ClickID);
                        if (e != null && e.Event != null)
                        {
                            e.Event(e.C, c);
                        }
                        ScreenDraw();
                    }
                    if (message is IS_BTT)
                    {
                        IS_BTT i = (IS_BTT)message;
                        Connection c = Connections.ID(i.UCID);
                        Element e = c.ElementList.ID(i.ClickID);
                        // As for clicks, text typed into a button that is already gone is ignored.
                        if (e != null && e.Event != null)
                        {
                            // The typed text is handed on in the control's settings for this user.
                            e.C.GetSettings(c)["text"] = i.Text;
                            e.Event(e.C, c);
                        }
                        ScreenDraw();
                    }

                    // Every packet, handled above or not, goes to each module in load order, and
                    // each module's Update runs right after its In.
                    foreach (module m in Modules)
                    {
                        m.In(message);
                        m.Update();
                    }
                }
                catch (Exception e)
                {
                    StartDebug(e);
                }
            }
        }
        /// <summary>
        /// Writes a launch marker to debug.log, starts the redraw timer and loads the modules
        /// switched on in the config. The language button and about menu are added after the module
        /// menus, so they come last in the main menu.
        /// </summary>
        public void Init()
        {
            StreamWriter SW = new StreamWriter(new FileStream("debug.log", FileMode.Append, FileAccess.Write));
            SW.WriteLine(String.Format("***Launch@{0}***",DateTime.Now));
            SW.Close();
            RedrawTimer.Elapsed += new ElapsedEventHandler(Tick);
            RedrawTimer.Start();
            if (SConvert.ToBoolean(ConfigurationManager.AppSettings["mod_drag"]))
            {
                LoadModule(new mod_drag());
            }
            if (SConvert.ToBoolean(ConfigurationManager.AppSettings["mod_admin"]))
            {
                LoadModule(new mod_admin());
            }
            if (SConvert.ToBoolean(ConfigurationManager.AppSettings["mod_nascar"]))
            {
                LoadModule(new mod_nascar());
            }
            MainMenu.Add(new Button("mn_cur_lang", new ControlDelegate(ChangeLanguage)));
            Menu about = new Menu("mn_about");
            System.Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            about.Add(new Label( String.Format( "^3ISRM {0}.{1}",ver.Major,ver.Minor )));
            about.Add(new Label("mn_author"));
            about.Add(new Label("contact@mail.example"));
            about.Add(new Label("mn_modload"));
            // The about menu lists each loaded module by its ToString text.
            foreach (module m in Modules)
            {
                about.Add(new Label(m.ToString()));
            }
            MainMenu.Add(about);
        }
        /// <summary>
        /// Scales km/h so that 360 maps to 32768: 180 km/h gives 16384. The result is truncated to
        /// a ushort.
        /// </summary>
        private ushort kph2lfs(float kph)
        {
            return ((ushort)((kph / 360) * 32768));
        }
        public void LangClick(Control q, Connection c)
        {
            // A null control means no language was picked. Otherwise the clicked button's Name is
            // matched against each language's FullName, the welcome is sent in the new language,
            // and the picker is removed.
            if(q!=null)
            {
                foreach (Language l in Languages)
                {
                    if (l.FullName == ((Button)q).Name)
                    {
                        c.Lingo = l;
                    }
                }
                Send_MTC(new Message("mn_welcome", 0, c.PName), c);
                c.Screen.Remove(LanguagePicker);
            }
            // Runs on both paths, so the agreement screen follows the language choice when it is
            // enabled.
            if (ShowAgreement.isTrue)
            {
                c.Screen.Add(Agreement);
            }
        }
        private void LoadModule(module m)
        {
            // Parent is set before the module is listed, so the module can reach this state as
            // soon as it gets packets.
            m.Parent = this;
            if (m.moduleMenu != null)
            {
                MainMenu.Add(m.moduleMenu);
            }
            Modules.Add(m);
        }
        /// <summary>
        /// Looks up s as a key in l, then in DefaultLanguage. If neither has it, s itself is used
        /// as the format string, with o as {0}. A value of Welcome {0} with o = 7 gives Welcome 7,
        /// and a null s gives an empty string.
        /// </summary>
        public static string Parse(string s, object o, Language l)
        {
            if (s == null)
            {
                return ("");
            }
            if (l[s] != null)
            {
                s = (string)l[s];
            }
            else if (DefaultLanguage[s] != null)
            {
                s = (string)DefaultLanguage[s];
            }
            return (String.Format(s, o));
        }
        public void ScreenDraw()
        {
            // Expired controls are collected first and removed afterwards, because Screen can't
            // change while it is being enumerated.
            ArrayList Remove = new ArrayList();
            foreach (Control aControl in Screen)
            {
                if ((DateTime.Now - aControl.Created) > aControl.Expire)
                {
                    Remove.Add(aControl);
                }
            }
            foreach (Control aControl in Remove)
            {
                Screen.Remove(aControl);
                // Created is set to DateTime.MaxValue once the control leaves the shared screen.
                aControl.Created = DateTime.MaxValue;
            }
            foreach (Connection c in Connections)
            {
                ScreenDraw(c);
            }
        }
        /// <summary>
        /// Builds the full button set for one connection: shared controls, then the connection's
        /// own, then the open menu. It then compares the set against the buttons already sent, so
        /// unchanged buttons are not resent, new ones are sent, and dropped ones are deleted.
        /// </summary>
        public void ScreenDraw(Connection connection)
        {
            lock (this)
            {
                ArrayList AEs;
                eList UseThisList = new eList();
                foreach (Control a in Screen)
                {
                    AEs = a.GetElements(connection);
                    foreach (Element e in AEs)
                    {
                        UseThisList.Add(e);
                    }
                }
                foreach (Control a in connection.Screen)
                {
                    AEs = a.GetElements(connection);
                    foreach (Element e in AEs)
                    {
                        UseThisList.Add(e);
                    }
                }
                // Walks backwards so that RemoveAt doesn't shift elements that are still to be
                // checked; null and zero-width or zero-height elements are dropped.
                for (int i = (UseThisList.Count - 1); i >= 0; i--)
                {
                    Element Itemp = (Element)UseThisList[i];
                    if ((Itemp == null) || (Itemp.P.W <= 0) || (Itemp.P.H <= 0))
                    {
                        UseThisList.RemoveAt(i);
                    }
                }
                // Menu items are stacked from t = 70, l = 0, and each drawn control moves the next
                // one by its T and L: two items with T 10 land at t 70 and 80.
                int t = 70;
                int l = 0;
                if (connection.ShowMenu)
                {
                    foreach (Control contr in connection.CurrentMenu)
                    {
                        if (contr.Draw(connection))
                        {
                            AEs = contr.GetElements(connection, t, l);
                            foreach (Element e in AEs)
                            {
                                if (e != null)
                                {
                                    UseThisList.Add(e);
                                }
                            }
                            t += contr.T;
                            l += contr.L;
                        }
                    }
                }
                ArrayList check;
                // A new element equal to a sent button takes over that button's ClickID. The old
                // entry is then taken off the sent list, so it is neither resent nor deleted
                // below.
                foreach (Element e in UseThisList)
                {
                    check = new ArrayList();
                    foreach (Element u in connection.ElementList)
                    {
                        if (eList.ButtonsEqual(e.P, u.P))
                        {
                            e.P.ClickID = u.P.ClickID;
                            check.Add(u);
                        }
                    }
                    foreach (Element u in check)
                    {
                        connection.ElementList.Remove(u);
                    }
                }
                foreach (Element e in UseThisList)
                {
                    // ClickID 255 marks an element with no sent counterpart; it gets a free ID
                    // from the new list and is sent now.
                    if (e.P.ClickID == 255)
                    {
                        e.P.ClickID = UseThisList.IssueId();
                        Out.Invoke(e.P);
                        e.D.Created = DateTime.Now;
                    }
                }
                // What is left of the sent list is the buttons no longer wanted. The HasID check
                // skips any ID that IssueId just gave to a new button, which the send above has
                // already replaced on screen.
                foreach (Element e in connection.ElementList)
                {
                    if (!UseThisList.HasID(e.P.ClickID))
                    {
                        IS_BFN p = new IS_BFN();
                        p.UCID = connection.UCID;
                        p.ClickID = e.P.ClickID;
                        p.SubT = IS_BFNTypeEnum.BFN_DEL_BTN;
                        Out.Invoke(p);
                    }
                }
                // The new list becomes the record of sent buttons that the next redraw and the
                // click handlers use.
                connection.ElementList = UseThisList;
            }
        }
        /// <summary>
        /// Text over 63 characters is cut to its first 63.
        /// </summary>
        public void Send_MST(string str)
        {
            IS_MST mst = new IS_MST();
            if (str.Length > 63)
            {
                mst.Msg = str.Substring(0, 63);
            }
            else
            {
                mst.Msg = str;
            }
            Out.Invoke(mst);
        }
        /// <summary>
        /// Parses the message separately for each connection, so each user gets it in their own
        /// language.
        /// </summary>
        public void Send_MTC(Message m)
        {
            foreach (Connection c in Connections)
            {
                Send_MTC(m, c);
            }
        }
        public void Send_MTC(string str)
        {
            foreach (Connection c in Connections)
            {
                Send_MTC(str, c);
            }
        }
        public void Send_MTC(Message m, Connection c)
        {
            // Parses in the connection's language; if the result is empty, nothing is sent.
            string s = Parse(m.Text, m.Thing, c.Lingo);
            Send_MTC(s, c);
        }
        public void Send_MTC(string str, Connection c)
        {
            if (str.Length > 0)
            {
                IS_MTC mtc = new IS_MTC();
                if (str.Length > 63)
                {
                    mtc.msg = str.Substring(0, 63);
                }
                else
                {
                    mtc.msg = str;
                }
                mtc.UCID = c.UCID;
                Out.Invoke(mtc);
            }
        }
        /// <summary>
        /// A null player makes the message go to every player.
        /// </summary>
        public void Send_RCM(string str)
        {
            Send_RCM(str, null);
        }
        public void Send_RCM(Message m, Player p)
        {
            // The text is parsed in the language of the player's current connection.
            string s = Parse(m.Text, m.Thing, p.Conn.Lingo);
            Send_RCM(s, p);
        }
        public void Send_RCM(string str, Player p)
        {
            if (str.Length > 0)
            {
                // The message text is set first, then shown to everyone or to one player by name,
                // under the lock, so another driver's message timer can't come in between.
                // Empty text clears the message instead.
                lock (locker)
                {
                    // /rcm sets the text, and /rcm_all or /rcm_ply then shows it; /rcc_all and
                    // /rcc_ply clear it.
                    Send_MST("/rcm " + str);
                    if (p == null)
                    {
                        Send_MST("/rcm_all");
                    }
                    else
                    {
                        Send_MST("/rcm_ply " + p.PName);
                    }
                }
            }
            else if (p == null)
            {
                Send_MST("/rcc_all");
            }
            else
            {
                Send_MST("/rcc_ply " + p.PName);
            }
        }
        /// <summary>
        /// Appends the exception and its stack to debug.log with the connection UCIDs, player PLIDs
        /// and shared screen controls at that moment. Any error while writing is ignored, and the
        /// exception is also printed to the console.
        /// </summary>
        private void StartDebug(Exception e)
        {
            StreamWriter SW = new StreamWriter(new FileStream("debug.log", FileMode.Append, FileAccess.Write));
            try
            {
                SW.WriteLine(String.Format("@{1}:{0}",e.ToString(),DateTime.Now));
                SW.WriteLine(e.StackTrace);
                SW.Write("C: ");
                foreach (Connection c in Connections)
                {
                    SW.Write(" " + c.UCID);
                }
                SW.WriteLine();
                SW.Write("P: ");
                foreach (Player p in Players)
                {
                    SW.Write(" " + p.PLID);
                }
                SW.WriteLine();
                SW.Write("S: ");
                foreach (Control c in Screen)
                {
                    SW.Write(" " + c.ToString());
                }
                SW.WriteLine();
            }
            catch { }
            finally
            {
                SW.Close();
                Console.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Rebuilds Positions by insertion from a fresh list. Each player goes in at the first
        /// index, starting from 1, whose player has an equal or higher Position, or after the last
        /// index scanned if there is none.
        /// </summary>
        private void StateUpdate()
        {
            Positions = new PosList();
            foreach (Player p in Players)
            {
                int i = 0;
                for (i = 1; i < Positions.Count; i++)
                {
                    if (p.Position <= Players.ID((byte)Positions[i]).Position)
                    {
                        break;
                    }
                }
                Positions.Insert(i, p.PLID);
            }
        }
        /// <summary>
        /// Runs on a timer thread every 200 ms; the lock keeps this redraw from running in the
        /// middle of a packet in In.
        /// </summary>
        private void Tick(object o, EventArgs e)
        {
            lock (locker)
            {
                try
                {
                    ScreenDraw();
                }
                catch (Exception ex)
                {
                    StartDebug(ex);
                }
            }
        }
        private void Update(CompCar c)
        {
            // Car data for a PLID that is not on track, such as one in the pits, updates no
            // player.
            Player p = Players.ID(c.PLID);
            if (p != null)
            {
                p.Update(c);
            }
            // When bit 128 of Sp2 is set, positions are rebuilt and every module's Update runs.
            if ((c.Sp2 & 128) > 0)
            {
                StateUpdate();
                foreach (module m in Modules)
                {
                    m.Update();
                }
            }
        }
        private void UpdateLap(int lapsdone)
        {
            LapsDone = lapsdone;
        }
        private void UpdateNodeInfo(ushort numnodes, ushort split1, ushort split2, ushort split3, ushort finish)
        {
            // A zero node count is replaced with 65535 so that ConvertNode never takes a modulo by
            // zero.
            if (numnodes > 0)
            {
                NumNodes = numnodes;
            }
            else
            {
                NumNodes = 65535;
            }
            // Every player on track is re-initialized for the new race.
            foreach (Player p in Players)
            {
                p.Init();
            }
            // Finish must be stored before the splits are converted, because ConvertNode subtracts
            // it; Finish itself stays a raw node index.
            Finish = finish;
            Split1 = split1;
            Split2 = split2;
            Split3 = split3;
            ConvertNode(ref Split1);
            ConvertNode(ref Split2);
            ConvertNode(ref Split3);
        }
        private void UpdateTrackInfo(RaceLaps laps, byte quals, string track, byte weather, WindEnum wind)
        {
            // Chooses a race when the lap count is positive (and resets LapsDone), otherwise
            // qualifying when the minutes are positive, otherwise practice. Laps and Quals keep
            // their old values when their session type isn't chosen.
            if (laps.Laps > 0)
            {
                Laps = laps.Laps;
                Session = SessionType.Race;
				LapsDone = 0;
            }
            else if (quals > 0)
            {
                Quals = quals;
                Session = SessionType.Qual;
            }
            else
            {
                Session = SessionType.Practice;
            }
            Track = track;
            Weather = weather;
            Wind = wind;
        }
        public void ViewHelp(Control q, Connection c)
        {
            // Shows the agreement text again as help, without adding it twice.
            if (!c.Screen.Contains(Agreement))
            {
                c.Screen.Add(Agreement);
            }
        }
    }
}
