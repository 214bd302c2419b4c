/*
 * Drives a multi-zone audio device over a serial or TCP link. Public methods called from SIMPL
 * turn zone numbers into text commands such as Z1setvol40 and pass them to a message handler, and
 * parsers for the device's replies turn them back into per-zone values sent out through the public
 * delegates. Volume, bass, treble and lipsync go through one LevelHandler per zone or group: its
 * output callback sends the command and its feedback callback reports to SIMPL.
 * CreateTCPConnection or CreateSerialConnection replaces the message handler. On a change into the
 * connected state, MessageSendHeartbeat queues status queries, each with the callback that parses
 * its reply. parseSystemStat records which zone each CSV row belongs to, and ProcessInputQuery
 * reads that map to assign the INPUT? reply to zones.
 */
using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes

using System;
using System.Text;
using StringBuilder = System.Text.StringBuilder;

using System.Linq;
using Janus.Comms;
using Janus.Crestron.AudioControl;
using Janus.Debug;
using Janus.Components;
using Janus.MessageHandler;
using Janus.Utils;
using System.Text.RegularExpressions;

namespace Janus.Crestron.AudioControl.CMSeries
{    
    public partial class Switcher : IDisposable
    {
        /// <summary>
        /// Set once Dispose has run, so a second Dispose does not close or dispose the message
        /// handler again.
        /// </summary>
        private bool disposed;

        //
        // Typedefs
        //
        public delegate void IntegerDelegate (ushort value);
        /// <summary>
        /// Most uses pass a 1-based zone number first and its value second; AudioSwitchDelegate and
        /// DanteSwitchDelegate pass the input first and the zone second.
        /// </summary>
        public delegate void TwoIntegerDelegate (ushort value1, ushort value2);
        public delegate void StringDelegate (SimplSharpString value);

        //
        // Constants
        //
        private const int DANTE_DEVICE_SHIFT = 7;
        /// <summary>
        /// A Dante input number packs a 0-based device above the low 7 bits and a 0-based channel
        /// key in them; for example 130 is device (130 &gt;&gt; 7) + 1 = 2 and channel key (130
        /// &amp; 0x7F) + 1 = 3.
        /// </summary>
        private const int DANTE_INPUT_MASK = 0x7F;
        /// <summary>
        /// Zones 1-4 are the analog zones; only they get lipsync queries, group feedback and short
        /// feedback.
        /// </summary>
        private const int NUM_ANALOG_ZONES = 4;
        /// <summary>
        /// Zones 1-6 are outputs and, with NUM_GROUPS, the level and mute arrays get 10 slots,
        /// indexed by zone or group number minus 1 to match ZONE_NAME_MAP keys 1-10.
        /// </summary>
        private const int NUM_ZONES = 6;
        private const int NUM_GROUPS = 4;
        /// <summary>
        /// parseSystemStat jumps to this zone number at the Digital Out A row, so the two digital
        /// rows land on zones 5 and 6.
        /// </summary>
        private const int FIRST_DIGITAL_ZONE = 5;
        private const int NUM_STEREO_INPUTS = 6;

        // stereo 1-2, 3-4, 5-6, 7-8 mono sourceA, sourceB
        public enum Volume { MIN =   0, MAX = 100, OFFSET =  0 };
        /// <summary>
        /// MIN and MAX bound the SIMPL-side value and OFFSET is added to the device's signed dB
        /// reading: a device bass of -4 is stored as 6, and _setBass sends 6 - 10 = -4 back.
        /// </summary>
        public enum Bass   { MIN =   0, MAX =  20, OFFSET = 10 };
        public enum Treble { MIN =   0, MAX =  20, OFFSET = 10 };
        public enum Lipsync{ MIN =   0, MAX =  20, OFFSET =  0 };
        /// <summary>
        /// SetEQ accepts 1-6 and sends the value unchanged, while parseSystemStat reports a device
        /// EQ number plus one and a negative one as 7.
        /// </summary>
        public enum EQ     { MIN =   1, MAX =   6, OFFSET =  0 };

        //
        // Static tables
        //
        private static readonly System.Collections.Generic.Dictionary<int, string> SOURCE_NAME_MAP = new System.Collections.Generic.Dictionary<int, string> {
            // digital inputs
            {1, "NX1"}, {2, "NX2"}, {3, "NX3"}, {4, "NX4"}, {5, "NX5"}, {6, "NX6"}, {7, "NX7"}, {8, "NX8"},
            {9, "DX1"}, {10, "DX2"}, {11, "DX3"}, {12, "DX4"},
            // analog inputs
            {21, "MX1"}, {22, "MX2"}, {23, "MX3"}, {24, "MX4"},
            {25, "DXa"}, {26, "DXb"},
        }; 
        
        /// <summary>
        /// Inverse of SOURCE_NAME_MAP, from source name to signal number, used by
        /// ProcessInputQuery. SOURCE_NAME_MAP has keys 1-12 for digital inputs and 21-26 for analog
        /// ones, and SetAudioInput throws KeyNotFoundException for any other input.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> SOURCE_SIGNAL_MAP = System.Linq.Enumerable.ToDictionary(SOURCE_NAME_MAP,
            x => x.Value,
            x => x.Key
        );

        /// <summary>
        /// Other names for the same signal numbers as SOURCE_NAME_MAP, such as 21 as 1-2 or 9 as
        /// A1. Only ProcessInputQuery uses them, through the inverse below, to read sources
        /// reported in this form.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> STEREO_MONO_MAP = new System.Collections.Generic.Dictionary<int, string> {
                {  1, "1" }, {  2, "2" }, { 3,  "3" }, {  4, "4" }, {  5, "5"   }, {  6, "6" }, {  7, "7"   }, {  8, "8"   },
                {  9, "A1"}, { 10, "A2"}, { 11, "B1" }, { 12, "B2" },
                { 21, "1-2" }, 
                { 22, "3-4" }, { 23, "5-6" }, { 24, "7-8" }, { 25, "A" }, 
                { 26, "B" }, 
        };

        /// <summary>
        /// Looked up only after SOURCE_SIGNAL_MAP misses; the two tables share no names, so the
        /// order never changes a result.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> STEREO_MONO_SIGNAL_MAP = STEREO_MONO_MAP.ToDictionary(
            x => x.Value,
            x => x.Key
        );

        // N.B. source is 1-based
        // v1.sourceCM1
        private static readonly System.Collections.Generic.Dictionary<int, string> DANTE_SOURCE_NAME_MAP = new System.Collections.Generic.Dictionary<int, string>() {
            {  1, "CM1"}, {  2, "CM2"}, {  3, "CM3"}, {  4, "CM4"}, {  5, "CM5"}, {  6, "CM6"}, {  7, "CM7"}, {  8, "CM8"}, 
            {  9, "CM9"}, { 10, "CM10"}, { 11, "CM11"}, { 12, "CM12"}, { 13, "CM13"}, { 14, "CM14"}, { 15, "CM15"}, { 16, "CM16"}, 
            { 21, "CS1"}, { 22, "CS2" }, { 23, "CS3" }, { 24, "CS4" }, { 25, "CS5" }, { 26, "CS6" }, { 27, "CS7" }, { 28, "CS8" },
        };
        /// <summary>
        /// DANTE_SOURCE_NAME_MAP has keys 1-16 for CM channels and 21-28 for CS channels, and keys
        /// 17-20 are absent. SetDanteAudioInput throws for a channel key in that gap or above 28.
        /// This inverse turns a channel name from an INPUT? reply back into its key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> DANTE_SOURCE_SIGNAL_MAP = System.Linq.Enumerable.ToDictionary(DANTE_SOURCE_NAME_MAP,
            x => x.Value,
            x => x.Key
        );

        // zone NN.action
        private static readonly System.Collections.Generic.Dictionary<int, string> ZONE_NAME_MAP = new System.Collections.Generic.Dictionary<int, string>() {
            {1, "Z1" }, { 2, "Z2" }, { 3, "Z3" }, { 4, "Z4" }, { 5, "DXOa" }, { 6, "DXOb" }, 
            {7, "GRP1" }, { 8, "GRP2" }, { 9, "GRP3" }, { 10, "GRP4" }, 
        };

        /// <summary>
        /// Logger shared by all instances, tagged with this class's full name.
        /// </summary>
        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Switcher).FullName);

        /// <summary>
        /// These are column positions in each CSV row. COUNT is the number of columns that
        /// parseSystemStat reads from each row.
        /// </summary>
        private enum CSVMap
        {
            NAME = 0,
            NUMBER,
            POWER_STATE,
            /// <summary>
            /// The INPUT column is not read by parseSystemStat; zone sources come from the INPUT?
            /// reply in ProcessInputQuery.
            /// </summary>
            INPUT,
            VOLUME,
            BASS,
            TREBLE,
            EQ,
            GROUP,
            /// <summary>
            /// TEMP and SIG_SENSE are not read by parseSystemStat; they keep COUNT equal to the
            /// eleven header columns.
            /// </summary>
            TEMP,
            SIG_SENSE,
            COUNT,
        };

        //
        // Private state
        //
        private CrestronSharpMsgHandler _msgHandler;        
        //
        // Serial connection (RS232 or TCP)
        // COMPort parameters are passed from SIMPL+ to the C#/C# wrapper
        private J_SerialPort _serialPort;
        /// <summary>
        /// Null until the first connection change, then true or false. CONNECTED is reported on any
        /// change into true and DISCONNECTED only when leaving true, so a disconnect before any
        /// connect leaves it null.
        /// </summary>
        private Boolean? _connected = null;

        /// <summary>
        /// Receive buffer size passed to TCPSocketClient.Initialise for TCP connections.
        /// </summary>
        private int _ipBufferSize = 32000;

        // power and mute
        private Boolean _power = false;
        private Boolean _mute = false;

        //
        // Local state
        //
        // volume
        // bass
        // treble
        // lipsync
        // currentEQ / this is in the subzone
        private ushort[] _muteFeedback = new ushort[NUM_ZONES+NUM_GROUPS];


        private ushort _volume = 0;
        private ushort _bass = 0;
        private ushort _treble = 0;
        private ushort _lipsync = 0;

        /// <summary>
        /// Maps a 0-based SYSTEMstat data row to the zone number it reported. parseSystemStat
        /// rebuilds it on each reply and ProcessInputQuery reads it; until the first reply every
        /// entry is 0.
        /// </summary>
        private ushort[] _rowToOutputMap = new ushort[NUM_ZONES];


        /// <summary>
        /// Builds one LevelHandler per zone and group for each of volume, bass, treble and lipsync,
        /// each bounded by its enum's MIN and MAX. Each output callback sends the device command
        /// through the matching _set method, and each feedback callback reports to SIMPL through
        /// the matching delegate, both with the 1-based zone number. Runs from the constructor,
        /// after field initializers have created the four arrays declared below it.
        /// </summary>
        private void _initLevelHandlers()
        {
            for (int index = 0; index < (NUM_ZONES+NUM_GROUPS); index++)
            {
                // A fresh copy for each pass. The callbacks capture this variable; capturing the
                // for-loop variable, which all passes share, would make every callback see its
                // final value.
                ushort output = (ushort)index;
                _zoneVolume[output] = new LevelHandler((int)Volume.MIN, (int)Volume.MAX);
                _zoneVolume[output].onOutputLevelChange = delegate (float level) 
                {
                    DBG.d("_volume.onOutputLevelChange " + level);

                    // Turns the 0-based slot back into the zone number ZONE_NAME_MAP expects, so
                    // slot 0 sends Z1 commands.
                    _setVolume((ushort)(output + 1), (ushort)level);
                };
                _zoneVolume[output].onFeedbackLevelChange = delegate (float level) 
                {
                    DBG.d("_volume.onFeedbackLevelChange " + level);

                    if (VolumeDelegate != null)
                    {
                        VolumeDelegate((ushort)(output+1), (ushort)level);
                    }
                };
        
                // Bass levels run 0-20 on the SIMPL side; _setBass removes the offset before
                // sending.
                _zoneBass[output] = new LevelHandler((int)Bass.MIN, (int)Bass.MAX);
                _zoneBass[output].onOutputLevelChange = delegate (float level) 
                {
                    DBG.d("_bass.onOutputLevelChange " + level);

                    _setBass((ushort)(output + 1), (ushort)level);
                };
                _zoneBass[output].onFeedbackLevelChange = delegate (float level) 
                {
                    DBG.d("_bass.onFeedbackLevelChange " + level);

                    if (BassDelegate != null)
                    {
                        BassDelegate((ushort)(output+1), (ushort)level);
                    }
                };

                _zoneTreble[output] = new LevelHandler((int)Treble.MIN, (int)Treble.MAX);
                _zoneTreble[output].onOutputLevelChange = delegate (float level) 
                {
                    DBG.d("_treble.onOutputLevelChange " + level);

                    _setTreble((ushort)(output + 1), (ushort)level);
                };
                _zoneTreble[output].onFeedbackLevelChange = delegate (float level) 
                {
                    DBG.d("_treble.onFeedbackLevelChange " + level);

                    if (TrebleDelegate != null)
                    {
                        TrebleDelegate((ushort)(output+1), (ushort)level);
                    }
                };

                // Lipsync has no offset, so the level is sent as it is.
                _zoneLipsync[output] = new LevelHandler((int)Lipsync.MIN, (int)Lipsync.MAX);
                _zoneLipsync[output].onOutputLevelChange = delegate (float level) 
                {
                    DBG.d("_lipsync.onOutputLevelChange " + level);

                    _setLipsync((ushort)(output + 1), (ushort)level);
                };
                _zoneLipsync[output].onFeedbackLevelChange = delegate (float level) 
                {
                    DBG.d("_lipsync.onFeedbackLevelChange " + level);

                    if (LipsyncDelegate != null)
                    {
                        LipsyncDelegate((ushort)(output+1), (ushort)level);
                    }
                };
            }           
        }

        private LevelHandler[] _zoneVolume = new LevelHandler[NUM_ZONES+NUM_GROUPS];
        private LevelHandler[] _zoneBass = new LevelHandler[NUM_ZONES+NUM_GROUPS];
        private LevelHandler[] _zoneTreble = new LevelHandler[NUM_ZONES+NUM_GROUPS];
        private LevelHandler[] _zoneLipsync = new LevelHandler[NUM_ZONES+NUM_GROUPS];

        //
        // Public accessors
        //
        public Boolean? Connected {
          get { return _connected; }
        }

        public Boolean PowerState {
          get { return _power; }
        }

        public Boolean MuteState {
          get { return _mute; }
        }

        public ushort VolumeLevel {
          get { return _volume; }
        }

        public ushort BassLevel {
          get { return _bass; }
        }

        public ushort TrebleLevel {
          get { return _treble; }
        }

        public ushort LipSyncLevel {
          get { return _lipsync; }
        }

        //
        // Public delegates 
        //
        // For strings to send things back to the Comms wrapper, so it crosses SIMPL's C#/Native bridge and makes it to SIMPL proper
        public StringDelegate SerialTxDelegate    { get; set; }
          
        //  Emitters are for outbound events/data
        // Object to Program - connections state outbound delegates

        public StringDelegate ConnectionStatusTextDelegate  { get; set; }
        /// <summary>
        /// Receives 1 on connect and 0 on disconnect, alongside the text sent to
        /// ConnectionStatusTextDelegate.
        /// </summary>
        public IntegerDelegate ConnectionStatusValueDelegate     { get; set; }

        /// <summary>
        /// Receives 1 when a SYSTEMstat reply contains GLOBAL PROTECTION: Normal and 0 otherwise.
        /// </summary>
        public IntegerDelegate ProtectionDelegate { get; set; }
        public IntegerDelegate TemperatureDelegate { get; set; }
        public StringDelegate TemperatureStatusDelegate { get; set; }
        public IntegerDelegate VoltageDelegate { get; set; }
        public StringDelegate VoltageStatusDelegate { get; set; }
        
        /// <summary>
        /// Power, mute and loudness delegates receive (zone, 0 or 1), while ShortDelegate receives
        /// the parsed number as the device sent it.
        /// </summary>
        public TwoIntegerDelegate PowerDelegate { get; set; }
        public TwoIntegerDelegate MuteDelegate { get; set; }
        public TwoIntegerDelegate ShortDelegate { get; set; }
        public TwoIntegerDelegate LoudnessDelegate { get; set; }


        public TwoIntegerDelegate VolumeDelegate { get; set; }
        public TwoIntegerDelegate BassDelegate { get; set; }
        public TwoIntegerDelegate TrebleDelegate { get; set; }
        public TwoIntegerDelegate LipsyncDelegate { get; set; }
        public TwoIntegerDelegate CurrentZoneEQDelegate { get; set; }

        /// <summary>
        /// Receives (input signal number, zone), both when SIMPL switches a source and when an
        /// INPUT? reply is read.
        /// </summary>
        public TwoIntegerDelegate AudioSwitchDelegate { get; set; }
        /// <summary>
        /// Receives (packed Dante input, zone), using the DANTE_DEVICE_SHIFT layout.
        /// </summary>
        public TwoIntegerDelegate DanteSwitchDelegate { get; set; }


        /// <summary>
        /// Receives (analog zone, group number) from the SYSTEMstat GROUP column.
        /// </summary>
        public TwoIntegerDelegate GroupDelegate { get; set; }

        // End Delegates
        //

        public Switcher()
        {
            // This first handler is never given a comms interface or subscribed to connection
            // changes here; CreateTCPConnection or CreateSerialConnection replaces it.
            _msgHandler = new CrestronSharpMsgHandler (this);

            // Must run before any Set, Press or parse call, since those index the LevelHandler
            // arrays it fills.
            _initLevelHandlers();

            for (int i=0; i<(NUM_ZONES+NUM_GROUPS); i++)
            {
                // Every zone and group starts unmuted as far as Mute's toggle is concerned.
                _muteFeedback[i] = 0;
            }
        }

        //
        // Methods
        //
        public void ConsoleCommand(SimplSharpString cmd)
        {
            // Splits on single spaces. Only a first word containing debug, in any case, is acted
            // on, and the whole word list goes to the Debug console handler; other commands are
            // ignored.
            String[] cmds = cmd.ToString().Split(' ');
            if (cmds[0].ToLower().Contains("debug")) 
            {
                Janus.Debug.Debug.ConsoleCommand(cmds);
                DBG.d ("Debugging has been enabled");
            }
        }

        //
        // handle parsing of SYSTEM? output which is split into two pieces
        // there is a global piece
        // followed by a piece for each output
        public void ParseSystemInfo (string info)
        {
            // Each of the three global lines is searched for anywhere in the text,
            // case-insensitively. For example, GLOBAL TEMP: 95 F & Normal sends 95 to
            // TemperatureDelegate and Normal to TemperatureStatusDelegate; if nothing matches,
            // those delegates are not called.
            string pattern = "GLOBAL TEMP: (\\d+) F & (\\w+)";
            Match match = System.Text.RegularExpressions.Regex.Match(info, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                DBG.v("match :: "+match.Groups[1].Value);
                DBG.v("match :: "+match.Groups[2].Value);
                

                if (TemperatureDelegate != null)
                {
                    // ushort.Parse throws OverflowException for a reading above 65535, which also
                    // skips the voltage and protection checks below.
                    TemperatureDelegate(ushort.Parse(match.Groups[1].Value));
                }
                if (TemperatureStatusDelegate != null)
                {
                    TemperatureStatusDelegate(match.Groups[2].Value);
                }
            }

            pattern = "GLOBAL VOLTAGE: (\\d+) & (\\w+)";
            match = System.Text.RegularExpressions.Regex.Match(info, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                DBG.v("match :: "+match.Groups[1].Value);
                DBG.v("match :: "+match.Groups[2].Value);
                

                if (VoltageDelegate != null)
                {
                    VoltageDelegate(ushort.Parse(match.Groups[1].Value));
                }
                if (VoltageStatusDelegate != null)
                {
                    VoltageStatusDelegate(match.Groups[2].Value);
                }
            }

            // Protection is reported on every call: 1 only when this phrase appears, and 0 when
            // the line is missing or says anything else.
            pattern = "GLOBAL PROTECTION: Normal";
            match = System.Text.RegularExpressions.Regex.Match(info, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                DBG.v("protection normal");
                if (ProtectionDelegate != null)
                {
                    ProtectionDelegate(1);
                }
            }
            else
            {
                DBG.v("protection off");
                if (ProtectionDelegate != null)
                {
                    ProtectionDelegate(0);
                }
            }
        }

        //
        // handle parsing of CSV system stat response
        // CSV is not strictly separated by commas
        // samp:
        // 
        //
        //   Name,#,Power state,Input,Volume,Bass,Treble,EQ,Group,Temp Sens,Sig Sense,
        //   Zone 1,A,on,NX5,-45,0,0,EQ3,1,Normal,0,
        //   Zone 2,B,on,NX6,-45,0,0,EQ3,1,Normal,0,
        //   Zone 3,C,on,NX7,-45,0,0,EQ3,1,Normal,0,
        //   Zone 4,D,off,NX7,-90,0,0,EQ3,1,Normal,0,
        //   Digital Out A,1,on,MX1,0,0,0,EQ3,-1,Normal,,
        //   Digital Out B,2,on,MX1,0,0,0,EQ3,-1,Normal,,
        public void parseSystemStat (string csv)
        {
            // CSV_EOL is used only in the log line below. Rows are split on newline alone, so with
            // a trailing comma each row's carriage return becomes a token of its own.
            string CSV_EOL = "\r\n";
            DBG.v("parseSystemStat :: " + csv.IndexOf(CSV_EOL));
            // Rows and fields are flattened into one array. In the sample above, the header splits
            // into 12 tokens because of its trailing comma, so row 1's name is token 12, its power
            // state token 14 and its volume token 16.
            string [] tokens = csv.Split(',', '\n');
            // The row stride is the header's token count: COUNT, or one more when rows end with a comma.
            int rowStride = csv.Split('\n')[0].Split(',').Length;
            // index counts CSV rows and output counts zones. They move together except where
            // Digital Out A forces output to 5.
            ushort index = 1;
            // first zone is 1, we'll use the same 1-based indexing for outputs
            ushort output = 1;

            // A fresh array each call, so slots for rows that do not appear this time read back as
            // zone 0.
            _rowToOutputMap = new ushort[NUM_ZONES];

            // names starts at 1 not 0
            while (output <= NUM_ZONES)
            {
                // Rows are read by stride. Row r starts at token rowStride * r, and row 0 is the
                // header, so the first zone row is index 1. The whole layout depends on every row
                // splitting into as many tokens as the header.
                string name = tokens[rowStride * index];


                // v2.3.0+ there is an extra space in the CSV data when the channels
                // are mono - 6ch,8ch
                // hack around this by skipping the Digital Out B 
                if (name == "Digital Out A")
                {
                    // For example, with only two analog rows, Digital Out A is row 3: output jumps
                    // from 3 to 5, Digital Out B becomes 6, and the loop stops after four rows,
                    // leaving slots 4 and 5 at 0. With all four analog rows the jump changes
                    // nothing.
                    output = FIRST_DIGITAL_ZONE;
                }

                // Records which zone this row reported, for ProcessInputQuery.
                _rowToOutputMap[index-1] = output;

                string powerState = tokens[rowStride * index + (int)CSVMap.POWER_STATE];
                powerState = powerState.Trim();
                DBG.v("power: " + powerState + " bool " + (powerState == "on"));
                // Only an exact on, after trimming, counts as powered; anything else is off.
                ushort powerState_u = (powerState == "on") ? (ushort)1 : (ushort)0;
                if (PowerDelegate != null)
                {
                    PowerDelegate(output, powerState_u);
                }

                string volume = tokens[rowStride*index+(int)CSVMap.VOLUME];
                DBG.v("volume: " + volume);
                // int.Parse throws FormatException on an empty or non-numeric field, which
                // abandons the remaining rows.
                int volume_i = int.Parse(volume);
                // SIMPL Volume values are 0-100
                // raw values are 0-80
                // Array is 0-based for zones though
                // The reading is signed; the level handler clamps a negative one to 0
                _zoneVolume[output-1].UpdateLevelToActualValue(volume_i);

                string bass = tokens[rowStride*index+(int)CSVMap.BASS];
                DBG.v("bass: " + bass);
                // bass, treble, eq values are 0-20
                // dB raw values are -10dB to 10dB, offset by 10 to get positive values
                int bass_i = int.Parse(bass);

                // For example, a bass field of -4 becomes 6 on the 0-20 scale.
                bass_i += (int)Bass.OFFSET;
                _zoneBass[output-1].UpdateLevelToActualValue(bass_i);


                string treble = tokens[rowStride*index+(int)CSVMap.TREBLE];
                DBG.v("treble: " + treble);
                int treble_i = int.Parse(treble);
                treble_i += (int)Treble.OFFSET;

                _zoneTreble[output-1].UpdateLevelToActualValue(treble_i);

                string eq = tokens[rowStride*index+(int)CSVMap.EQ];
                DBG.v("eq: " + eq);
                // Takes the trailing signed number of the field, so EQ3 gives 3 and is reported as
                // 4. A field with no trailing digits skips the EQ report for this row.
                string pattern = "(-?\\d+)$";
                Match match = System.Text.RegularExpressions.Regex.Match(eq, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (match.Success)
                {
                    DBG.v("match :: " + match.Groups[1].Value);
                    int eq_i = int.Parse(match.Groups[1].Value);

                    // EQ settings go from -11 to 6
                    // punt and call -11 -> 7; 
                    // otherwise increment
                    if (eq_i < 0) {
                        eq_i = 7;
                    }
                    else {
                        ++eq_i;
                    }
                    DBG.v("update eq zone " + output + " eq " + eq_i);
                    if (CurrentZoneEQDelegate != null)
                    {
                        CurrentZoneEQDelegate(output, (ushort)eq_i);
                    }
                }

                string groupValue = tokens[rowStride*index+(int)CSVMap.GROUP];
                DBG.v("group: " + groupValue);
                // digital output rows report group -1
                ushort groupValue_u = (ushort)int.Parse(groupValue);
                // The -1 of digital rows casts to 65535, but only zones 1-4 reach GroupDelegate,
                // so that value is never reported.
                if ((GroupDelegate != null) && (output <= NUM_ANALOG_ZONES))
                {
                    GroupDelegate(output, groupValue_u);
                }




                // Both counters advance, so the next pass reads the next CSV row for the next
                // zone. The loop ends once zone 6 is done, however many rows remain.
                output += 1;
                index += 1;
            }

        }
        

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes comms and then disposes the handler. The disposed flag makes any later call do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (_msgHandler != null)
                {
                    _msgHandler.CloseComms();
                    _msgHandler.Dispose();
                }
                disposed = true;
            }
        }

        //
        // construct TCP connection to device
        // this initializes the message handler with the desired config
        // TCP connection is built on TCPSocketClient, wrapping a System.Net.Sockets TcpClient
        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {
            // An address that fails IPv4 validation is logged, and the existing handler and
            // connection are left as they were.
            if (!IP.validateIPv4Address(Ip_Address))
            {
                DBG.e("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }

            DBG.i("CreateTCPConnection,  " + Ip_Address + " port = " + Port);

            // The socket is configured before being handed to the handler; OpenComms below starts
            // the connection.
            TCPSocketClient sock = new TCPSocketClient();
            sock.Initialise(Ip_Address, Port, _ipBufferSize);
            // A new handler replaces the one built in the constructor or by an earlier connection,
            // which is closed first. It subscribes to connection changes before OpenComms so the
            // first state change is not missed.
            _msgHandler.onConnectStateChanged -= this.ConnectionStateChanged;
            _msgHandler.Dispose();
            _msgHandler = new CrestronSharpMsgHandler (this);
            _msgHandler.onConnectStateChanged += new MessageHandlerBase.ConnectStateChangedEventHandler(this.ConnectionStateChanged);
            // Pass the physical comms interface to the message handler
            _msgHandler.Initialize(sock);

            _msgHandler.OpenComms();

        }

        //
        // construct Serial connection to device, using IMPCPS-34 compatible cable
        // this initializes the message handler with the desired config
        // Serial connection is built on J_SerialPort, wrapping a ComPort from Crestron
        public void CreateSerialConnection()
        {
            // The port's outbound strings go through serialOut to SerialTxDelegate, and inbound
            // strings arrive through SetSerialRx from SIMPL.
            _serialPort = new J_SerialPort();
            _serialPort.SerialTxDelegate = new StringParamDelegate(serialOut);
            DBG.i("Serial connection created");
            // Same handler replacement as in CreateTCPConnection: unsubscribe and dispose the old
            // handler, then subscribe the new one before OpenComms.
            _msgHandler.onConnectStateChanged -= this.ConnectionStateChanged;
            _msgHandler.Dispose();
            _msgHandler = new CrestronSharpMsgHandler (this);
            _msgHandler.onConnectStateChanged += new MessageHandlerBase.ConnectStateChangedEventHandler(this.ConnectionStateChanged);
            _msgHandler.Initialize(_serialPort);
            _msgHandler.OpenComms();            
        }

        private void serialOut(SimplSharpString strMessage)
        {
            // To send string back to the C#/Native bridge so it can route to Simpl  #Define Out_port = X or Y
            if (SerialTxDelegate != null)
            {
              SerialTxDelegate(strMessage);
            }    
        }

        /// <summary>
        /// Requires CreateSerialConnection first; before that, _serialPort is null and this throws
        /// NullReferenceException.
        /// </summary>
        public void SetSerialRx(String msg)
        {
            _serialPort.SimplRxSerialMessage(msg);            
        }


        private void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            if (ConnectionStatusTextDelegate != null)  // Check if delegate has been assigned
            {
                ConnectionStatusTextDelegate(connStatus);
            }

            if (ConnectionStatusValueDelegate != null)
            {
                ConnectionStatusValueDelegate(connState);
            }
        }

        //
        // Delegate for connection state changes
        //
        private void ConnectionStateChanged(int newState, int oldState) {
            // Send state info to SIMPL - use delegates
            if (newState == MessageHandlerBase.CONNECTED)
            {
                DBG.i("CONNECTED");
                // Reports only on a change into connected, including the first change from null,
                // and then queues the status queries once through MessageSendHeartbeat; a repeated
                // CONNECTED event sends nothing.
                if (_connected != true || _connected == null)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);                    
                    MessageSendHeartbeat();
                }
                // do poll messages after connection is established
            }
            else
            {
                // Any state other than CONNECTED is handled as a disconnect.
                DBG.i("DISCONNECTED");
                if (_connected == true && _connected != null)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }

        //
        // Mute - controls mute state based on current state
        //
        public void Mute(ushort output)
        {
            DBG.d("SwitcherMute()");
            // Toggles from the state last set by MuteOn or MuteOff here. Mute query replies go
            // only to MuteDelegate and do not change _muteFeedback.
            if (_muteFeedback[output-1] == 0)
            {
                MuteOn(output);
            }
            else
            {
                MuteOff(output); 
            }       
        }


        //
        // Mute On
        //
        public void MuteOn(ushort output)
        {
            DBG.d("SwitcherMuteOn()");
            // Accepts zone or group numbers 1-10 only; other numbers throw KeyNotFoundException.
            // For output 2 this sends Z2mute tagged MUTE2.
            string zone = ZONE_NAME_MAP[output];
            string msg;

            msg = zone + "mute";                
            _msgHandler.SendMessage(msg, "MUTE" + output.ToString());

            // Feedback is stored and reported straight away, without waiting for the device's
            // reply.
            _muteFeedback[output-1] = 1;

            if (MuteDelegate != null)
                MuteDelegate(output, 1);
        }


        //
        // Mute Off
        //
        public void MuteOff(ushort output)
        {
            DBG.d("SwitcherMuteOff()");
            string zone = ZONE_NAME_MAP[output];
            string msg;

            msg = zone + "unmute";                
            _msgHandler.SendMessage(msg, "MUTE" + output.ToString());

            _muteFeedback[output-1] = 0;

            if (MuteDelegate != null)
                MuteDelegate(output, 0);
        }


        // 
        // power on system
        //
        public void DeviceOn()
        {
            DBG.d("DevicePowerOn()");
            // Whole-device power uses the fixed command power1 and the POWER tag, with no zone
            // prefix.
            _msgHandler.SendMessage("power1", "POWER");
        }

        // 
        // power off system
        //
        public void DeviceOff()
        {
            DBG.d("DevicePowerOff()");
            _msgHandler.SendMessage("power0", "POWER");
        }

        // 
        // power on zone
        //
        public void PowerOn(ushort output)
        {
            DBG.d("SwitcherPowerOn()");
            string zone = ZONE_NAME_MAP[output];
            string msg;

            msg = zone + "on";
            // PowerDelegate reports on at once; a later SYSTEMstat reply reports the device's own
            // power state for zones 1-6.
            _msgHandler.SendMessage(msg, "POWER" + output.ToString());

            if (PowerDelegate != null)
                PowerDelegate(output, 1);
        }

        // 
        // power off zone
        //
        public void PowerOff(ushort output)
        {
            DBG.d("SwitcherPowerOff()");
            string zone = ZONE_NAME_MAP[output];
            string msg;

            msg = zone + "off";
            _msgHandler.SendMessage(msg, "POWER" + output.ToString());

            if (PowerDelegate != null)
                PowerDelegate(output, 0);
        }


        // 
        // Volume
        //
        public void SetVolume(ushort output, ushort value)
        {
            DBG.d("SwitcherSetVolume()");

            // Entry point from SIMPL: the value goes into the zone's LevelHandler, and the device
            // command is sent from its output callback, which _initLevelHandlers points at
            // _setVolume. output is 1-based, so 0 or anything above 10 indexes outside the array.
            _zoneVolume[output-1].Level = value;
            _zoneVolume[output-1].UpdateLevelToActualValue(value);
        }
        private void _setVolume(ushort output, ushort value)
        {
            // value is unsigned, so only the MAX check can fail. For example, output 2 with 40
            // sends Z2setvol40 tagged SET_VOLUME2, while 120 is only logged.
            if ((value >= (ushort)Volume.MIN) && (value <= (ushort)Volume.MAX))
            {
                string zone = ZONE_NAME_MAP[output];
                string msg;

                msg = zone + "setvol" + value.ToString();
                _msgHandler.SendMessage(msg, "SET_VOLUME" + output.ToString());
            }
            else
            {
                DBG.d("setVolume Out Of Range - zone: " + output + " value: " + value);
            }
        }

        // 
        // Volume Up
        //
        public void PressVolumeUp(ushort output)
        {
            DBG.d("SwitcherPressVolumeUp()");
            // Steps the handler's level, then passes the stepped level to
            // UpdateLevelToActualValue, as SetVolume does with its value.
            _zoneVolume[output-1].StepUp();
            _zoneVolume[output-1].UpdateLevelToActualValue(_zoneVolume[output-1].Level);     
        }

        //
        // Volume Down
        //
        public void PressVolumeDown(ushort output)
        {
            DBG.d("SwitcherPressVolumeDown");
            _zoneVolume[output-1].StepDown();
            _zoneVolume[output-1].UpdateLevelToActualValue(_zoneVolume[output-1].Level);
        }


        // 
        // bass
        //
        public void SetBass(ushort output, ushort value)
        {
            DBG.d("SwitcherSetBass()");

            // Takes the 0-20 SIMPL value, not dB.
            _zoneBass[output-1].Level = value;
            _zoneBass[output-1].UpdateLevelToActualValue(value);
        }

        public void _setBass(ushort output, ushort value)
        {
            DBG.d("SwitcherSetBass()");
            // Checks the 0-20 range before converting to dB: for example, 6 sends setbass-4 and 20
            // sends setbass10.
            if ((value >= (ushort)Bass.MIN) && (value <= (ushort)Bass.MAX))
            {
                string zone = ZONE_NAME_MAP[output];
                string msg;

                // various Map to the NN.dB value range is imposed
                // -10dB -> 10dB
                msg = zone + "setbass" + (value-(int)Bass.OFFSET).ToString();
                _msgHandler.SendMessage(msg, "SET_BASS" + output.ToString());
            }
            else
            {
                DBG.d("setBass Out Of Range - zone: " + output + " value: " + value);
            }
        }

        // 
        // Bass Up
        //
        public void PressBassUp(ushort output)
        {
            DBG.d("SwitcherPressBassUp()");

            _zoneBass[output-1].StepUp();
            _zoneBass[output-1].UpdateLevelToActualValue(_zoneBass[output-1].Level);     
        }

        //
        // Bass Down
        //
        public void PressBassDown(ushort output)
        {
            DBG.d("SwitcherPressBassDown");

            _zoneBass[output-1].StepDown();
            _zoneBass[output-1].UpdateLevelToActualValue(_zoneBass[output-1].Level);
        }


        // 
        // Treble
        //
        public void SetTreble(ushort output, ushort value)
        {
            DBG.d("SwitcherSetTreble()");
             _zoneTreble[output-1].Level = value;
            _zoneTreble[output-1].UpdateLevelToActualValue(value);   
        }

        public void _setTreble(ushort output, ushort value)
        {
            DBG.d("SwitcherSetTreble()");
            // Same scale as bass: 10 sends settreble0 and 0 sends settreble-10.
            if ((value >= (ushort)Treble.MIN) && (value <= (ushort)Treble.MAX))
            {
                string zone = ZONE_NAME_MAP[output];
                string msg;

                // various Map to the NN.dB value range is imposed
                // -10dB -> 10dB
                msg = zone + "settreble" + (value-(int)Treble.OFFSET).ToString();
                _msgHandler.SendMessage(msg, "SET_TREBLE" + output.ToString());
            }
            else
            {
                DBG.d("setTreble Out Of Range - zone: " + output + " value: " + value);
            }
           
        }
        // 
        // Treble Up
        //
        public void PressTrebleUp(ushort output)
        {
            DBG.d("SwitcherPressTrebleUp");
            _zoneTreble[output-1].StepUp();
            _zoneTreble[output-1].UpdateLevelToActualValue(_zoneTreble[output-1].Level); 
        }

        //
        // Treble Down
        //
        public void PressTrebleDown(ushort output)
        {
            DBG.d("SwitcherPressTrebleDown");
            _zoneTreble[output-1].StepDown();
            _zoneTreble[output-1].UpdateLevelToActualValue(_zoneTreble[output-1].Level);
        }

        //
        // loudness On
        //
        public void LoudnessOn(ushort output)
        {
            DBG.d("SwitcherLoudnessOn()");
            string zone = ZONE_NAME_MAP[output];

            // Sends loudness1 and reports 1 at once; the reply to the loudness query, handled by
            // ProcessLoudnessQuery, reports the device's own state.
            string msg = zone + "loudness1";
            _msgHandler.SendMessage(msg, "LOUDNESS" + output.ToString());

            if (LoudnessDelegate != null)
                LoudnessDelegate(output, 1);
        }

        //
        // loudness Off
        //
        public void LoudnessOff(ushort output)
        {
            DBG.d("SwitcherLoudnessOff");
            string zone = ZONE_NAME_MAP[output];

            string msg = zone + "loudness0";
            _msgHandler.SendMessage(msg, "LOUDNESS" + output.ToString());

            if (LoudnessDelegate != null)
                LoudnessDelegate(output, 0);
        }

        //
        // Set EQ
        //
        public void SetEQ(ushort output, ushort value)
        {
            DBG.d("SwitcherSetEQ()");
            // Only 1-6 are sent; the value goes to the device and to CurrentZoneEQDelegate
            // unchanged.
            if ((value >= (ushort)EQ.MIN) && (value <= (ushort)EQ.MAX))
            {
                string zone = ZONE_NAME_MAP[output];
                string msg = zone + "eq" + value.ToString();
                _msgHandler.SendMessage(msg, "SET_EQ" + output.ToString());

                if (CurrentZoneEQDelegate != null)
                    CurrentZoneEQDelegate(output, value);
            }
            else
            {
                DBG.d("setEQ Out Of Range - zone: " + output + " value: " + value);
            }
        }

        //
        // Set Lipsync
        //
        public void SetLipsync(ushort output, ushort value)
        {
            DBG.d("SwitcherSetLipsync()");
            _zoneLipsync[output-1].Level = value;
            _zoneLipsync[output-1].UpdateLevelToActualValue(value);

        }
        public void _setLipsync(ushort output, ushort value)
        {
            DBG.d("_setLipsync()");
            // Range 0-20 with no offset; the tag is SET_LIPSYNC_ followed by the zone.
            if ((value >= (ushort)Lipsync.MIN) && (value <= (ushort)Lipsync.MAX))
            {
                string zone = ZONE_NAME_MAP[output];
                string msg = zone + "setlipsync" + value.ToString();
                _msgHandler.SendMessage(msg, "SET_LIPSYNC_" + output.ToString());
            }
            else
            {
                DBG.d("setLipsync Out Of Range - zone: " + output + " value: " + value);
            }
        }

        // 
        // Lipsync Up
        //
        public void PressLipsyncUp(ushort output)
        {
            DBG.d("SwitcherPressLipsyncUp");
            _zoneLipsync[output-1].StepUp();
            _zoneLipsync[output-1].UpdateLevelToActualValue(_zoneLipsync[output-1].Level); 
        }

        //
        // Lipsync Down
        //
        public void PressLipsyncDown(ushort output)
        {
            DBG.d("SwitcherPressLipsyncDown");
            _zoneLipsync[output-1].StepDown();
            _zoneLipsync[output-1].UpdateLevelToActualValue(_zoneLipsync[output-1].Level);
        }

        //
        // set audio input
        //
        public void SetAudioInput(ushort input, ushort output)
        {
            DBG.d("SwitcherSetAudioInput " + input + " " + output);

            // SIMPL is told of the switch before the lookups below, so an input missing from
            // SOURCE_NAME_MAP still reaches AudioSwitchDelegate before KeyNotFoundException is
            // thrown.
            if (AudioSwitchDelegate != null)
            {
                AudioSwitchDelegate(input, output);
            }

            string zone = ZONE_NAME_MAP[output];
            string source = SOURCE_NAME_MAP[input];
            // For example, input 21 to zone 1 sends Z1sourceMX1.
            String msg = zone + "source" + source;

            _msgHandler.SendMessage(msg, "ZONE_SWITCH" + output.ToString());
        }

        public void SetDanteAudioInput(ushort input, ushort output)
        {
            DBG.d("SwitcherSetAudioInput " + input + " " + output);

            if (DanteSwitchDelegate != null)
            {
                DanteSwitchDelegate(input, output);
            }

            // For example, input 130 to zone 1 gives device 2 and channel key 3, so Z1sourceV2CM3
            // is sent; ProcessInputQuery reverses this packing.
            int device = (input >> DANTE_DEVICE_SHIFT)+1;
            int dInput = (input & DANTE_INPUT_MASK)+1;

            string zone = ZONE_NAME_MAP[output];
            string source = DANTE_SOURCE_NAME_MAP[dInput];

            String msg = zone + "sourceV" + device + source;

            _msgHandler.SendMessage(msg, "ZONE_SWITCH" + output.ToString());
        }

        //
        // parse System Stat 
        //
        internal void ProcessSystemStatMessage(string data, SwitcherMessageItem lastMsg)
        {
            // The reply is a global block, a blank line and then the CSV table. The first CRLF
            // CRLF splits them, and the +4 skips that separator. Replies of 32 characters or
            // fewer, or without the blank line, are only logged.
            int splitLocation =  data.IndexOf("\r\n\r\n");
            if ((splitLocation != -1) && (data.Length > 32))
            {
                ParseSystemInfo(data.Substring(0, splitLocation));
                parseSystemStat(data.Substring(splitLocation+4));
            }
            else
            {
                DBG.w ("Failed to parse SYSTEMSTAT response");
            }
            
        }

        // 
        // Output Mute
        //
        internal void ProcessMuteQuery(string data, SwitcherMessageItem lastMsg)
        {
            //look back at the outstanding queue for our message
            //for the parameters the state was derived from
            //we've got MUTE_NN to parse out which nn is involved
            DBG.d("ProcessMuteQuery: " + lastMsg.Tag + " data " + data);

            // The reply carries no zone, so the zone comes from the MUTE_N tag set by
            // MessageSendHeartbeat. For tag MUTE_3 and reply 0 this reports zone 3 unmuted; any
            // reply other than exactly 0 counts as muted.
            string pattern = "MUTE_(\\d+)";
            Match match = System.Text.RegularExpressions.Regex.Match(lastMsg.Tag, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                ushort output = ushort.Parse(match.Groups[1].Value);
                ushort state = (data == "0") ? (ushort)0 : (ushort)1;

                DBG.v("Mute :: " + output + " " + state);

                if (MuteDelegate != null)
                    MuteDelegate(output, state);
            }
        }

        //
        // Loudness query process
        //
        internal void ProcessLoudnessQuery(string data, SwitcherMessageItem lastMsg)
        {
            //look back at the outstanding queue for our message
            //for the parameters the state was derived from
            //we've got LOUDNESS_NN to parse out which nn is involved
            DBG.d("ProcessLoudnessQuery: " + lastMsg.Tag + " data " + data);

            // Only an exact, case-sensitive Off gives 0; any other reply, including off, gives 1.
            string pattern = "LOUDNESS_(\\d+)";
            Match match = System.Text.RegularExpressions.Regex.Match(lastMsg.Tag, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                ushort output = ushort.Parse(match.Groups[1].Value);
                ushort state = (data == "Off") ? (ushort)0 : (ushort)1;

                DBG.v("Loudness :: " + output + " " + state);

                if (LoudnessDelegate != null)
                    LoudnessDelegate(output, state);
            }
        }

        //
        // Process query for 'short' history
        //   
        internal void ProcessShortQuery(string data, SwitcherMessageItem lastMsg)
        {
            DBG.d ("ProcessShortQuery " + data);

            // response is the list of 4 values split by a space NN
            string[] tokens = data.Split(' ');

            // Reads at most four space-separated numbers for zones 1-4 and stops early if fewer
            // arrive; a reply of 1 0 0 0 reports 1 for zone 1 and 0 for the rest. A non-numeric
            // token, including an empty one from a double space, throws FormatException.
            for (ushort zone = 1; (zone <= NUM_ANALOG_ZONES) && (zone <= tokens.Length); ++zone)
            {
                ushort shortfb = ushort.Parse(tokens[zone-1]);

                DBG.d("update zone " + zone + " shortFb " + shortfb);

                if (ShortDelegate != null)
                    ShortDelegate(zone, shortfb);

            }
        }

        //
        // Process query for the zones' sources
        //
        internal void ProcessInputQuery(string data, SwitcherMessageItem lastMsg)
        {
            DBG.d ("ProcessInputQuery " + data);

            // response is one source per SYSTEMstat row, split by a space, in the rows' order
            string[] tokens = data.Split(' ');

            // Token N belongs to CSV row N, so the zone comes from _rowToOutputMap; if no
            // SYSTEMstat reply has been parsed yet, the zone is 0. MessageSendHeartbeat queues
            // SYSTEMstat? before INPUT? for this reason.
            for (int row = 0; (row < NUM_ZONES) && (row < tokens.Length); ++row)
            {
                // parseSystemStat recorded which zone each row reports
                ushort output = _rowToOutputMap[row];
                string source = tokens[row];
                int signal;

                // a Dante source is sent as V<device><channel name>, see SetDanteAudioInput
                Match match = System.Text.RegularExpressions.Regex.Match(source, "^V(\\d+)(C[MS]\\d+)$");

                // Plain names are tried first, then stereo and mono names: NX5 gives 5 and 1-2
                // gives 21.
                if (SOURCE_SIGNAL_MAP.TryGetValue(source, out signal) || STEREO_MONO_SIGNAL_MAP.TryGetValue(source, out signal))
                {
                    DBG.d("update zone " + output + " source " + signal);

                    if (AudioSwitchDelegate != null)
                        AudioSwitchDelegate((ushort)signal, output);
                }
                else if (match.Success && DANTE_SOURCE_SIGNAL_MAP.TryGetValue(match.Groups[2].Value, out signal))
                {
                    int device = int.Parse(match.Groups[1].Value);
                    // Repacks into the layout SetDanteAudioInput unpacks: V2CM3 is device 2 and
                    // key 3, giving (1 << 7) | 2 = 130.
                    ushort input = (ushort)(((device - 1) << DANTE_DEVICE_SHIFT) | (signal - 1));

                    DBG.d("update zone " + output + " dante source " + input);

                    if (DanteSwitchDelegate != null)
                        DanteSwitchDelegate(input, output);
                }
                else
                {
                    DBG.w("ProcessInputQuery: unknown source " + source + " for zone " + output);
                }
            }
        }

        //
        // Process query for lipsync state
        //
        internal void ProcessLipSyncQuery(string data, SwitcherMessageItem lastMsg)
        {
            DBG.d ("ProcessLipSyncQuery " + data);
            //look back at the outstanding queue for our message
            //for the parameters the state was derived from
            //we've got LIPSYNC_NN to parse out which nn is involved
            // reply is lipsyncNN

            string pattern = "LIPSYNC.*(\\d+)";
            // The greedy .* leaves only the tag's last digit in group 1, so LIPSYNC_3 gives 3; a
            // single digit covers zones 1-4, the only zones queried.
            Match match =System.Text.RegularExpressions.Regex.Match(lastMsg.Tag, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                ushort output = ushort.Parse(match.Groups[1].Value);

                // parse data
                pattern = "lipsync(\\d+)";
                // A reply such as lipsync12 sets the zone's lipsync level to 12; a reply without
                // that form is ignored.
                match = System.Text.RegularExpressions.Regex.Match(data, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (match.Success)
                {
                    DBG.v("match :: " + match.Groups[1].Value);
                    ushort value = ushort.Parse(match.Groups[1].Value);

                    DBG.v("Lipsync :: " + output + " " + value);
                    _zoneLipsync[output-1].UpdateLevelToActualValue(value); 
                }
            }
        }

        //
        // MessageSendHeartbeat - sends the status query messages to the device.
        // These query messages are just used to update feeback values; they separate
        // status queries from wrapping state changes.
        public void MessageSendHeartbeat()
        {
            DBG.i("MessageSendHeartbeat");

            // Each query carries a tag and the callback that parses its reply. SYSTEMstat? is
            // queued before INPUT?, so _rowToOutputMap can be filled before the input reply is
            // read.
            _msgHandler.SendMessage("SYSTEMstat?", "POLL_SYSTEM", this.ProcessSystemStatMessage);
             _msgHandler.SendMessage("INPUT?", "POLL_INPUT", this.ProcessInputQuery);
             _msgHandler.SendMessage("SHORT?", "POLL_SHORT", this.ProcessShortQuery);

            // Zones 1-6 get loudness and mute queries, and zones 1-4 get lipsync as well: 19
            // queries per heartbeat in all.
            for( int zone = 1; zone <= NUM_ZONES; ++zone)
            {
                // Tags carry an underscore, as in MUTE_3, which the patterns in the Process query
                // methods need.
                _msgHandler.SendMessage(ZONE_NAME_MAP[zone] + "loudness?", "LOUDNESS_" + zone, this.ProcessLoudnessQuery);
                _msgHandler.SendMessage(ZONE_NAME_MAP[zone] + "mute?", "MUTE_" + zone, this.ProcessMuteQuery);

                // only analog zones
                if (zone <= NUM_ANALOG_ZONES)
                {
                    _msgHandler.SendMessage(ZONE_NAME_MAP[zone] + "lipsync?", "LIPSYNC_" + zone, this.ProcessLipSyncQuery);
                }
            }
        }
    }
}
