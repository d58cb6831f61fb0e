/*
 * Implements a tag reader settings form that keeps two tag-type flags and a truncation format
 * index in an XML file under the user's profile folder. Construction picks the file name and then
 * calls init, which builds the controls, sets defaults, loads the file (creating it first if
 * absent), clamps the index and pushes the values into the controls. After that, each checkbox or
 * combo box change copies the control value into its field and rewrites the whole file. The test
 * button splits the text from cmdReadTag into two codes. Hex-digit helpers, a 16-bit checksum and
 * a millisecond clock work on raw buffers and numbers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Xml;
using System.IO;
using System.IO.Ports;
using SerialCommDll;

namespace  SerialCommDll
{
    public partial class ConfigForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// File name only, without a directory; readSettings and writeSettings each join it to the
        /// USERPROFILE folder.
        /// </summary>
        private string configurationFileName;

        /// <summary>
        /// Passed by the parameterless cmdSynchronise to its int overload; nothing shown here
        /// assigns it.
        /// </summary>
        private int m_lastGoodPort;

        /// <summary>
        /// Gates all three change handlers, so a handler saves only once init has switched it on.
        /// </summary>
        private bool initialised = false;

        /// <summary>
        /// Stored in the file as the hightag element; init defaults it to true before loading.
        /// </summary>
        private bool readHighTag = false;

        /// <summary>
        /// Stored in the file as the lowtag element; init defaults it to true before loading.
        /// </summary>
        private bool readLowTag = false;

        /// <summary>
        /// Position in comboBoxTruncationFormat's six items; after init it lies in 0..5, because
        /// out-of-range values from the file are reset to 0.
        /// </summary>
        private int selectedTruncationFormatIndex = 0;
        private ushort messageIDCounter = 0;

        private System.Windows.Forms.PictureBox pictureBoxExclamation;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panelSettings;
        private System.Windows.Forms.GroupBox groupBoxTagFreq;
        private System.Windows.Forms.CheckBox checkBoxHighTagFreq;
        private System.Windows.Forms.CheckBox checkBoxLowTagFreq;
        private System.Windows.Forms.GroupBox groupBoxTagTruncation;
        private System.Windows.Forms.Label labelTruncationFormat;
        private System.Windows.Forms.ComboBox comboBoxTruncationFormat;
        private System.Windows.Forms.GroupBox groupBoxTestSettings;
        private System.Windows.Forms.Label labelTestCode2;
        private System.Windows.Forms.Label labelTestCode1;
        private System.Windows.Forms.TextBox textBoxTestCode2;
        private System.Windows.Forms.TextBox textBoxTestCode1;
        private System.Windows.Forms.Button buttonTestSettings;
        private System.Windows.Forms.PictureBox pictureBoxTag;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Panel panelContent;
        /// <summary>
        /// Created inside the components container, so disposing that container in Dispose also
        /// releases the port.
        /// </summary>
        private System.IO.Ports.SerialPort serialPort;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The flag turns true only after init finishes. If init throws, the finally block disposes
        /// the base form and the exception still propagates, so a half-built form is never left
        /// undisposed.
        /// </summary>
        public ConfigForm(string appName)
        {
            bool constructed = false;
            try
            {
                // For example, an appName of "Reader" gives "Reader.tagreader.settings.xml", so
                // each application keeps its own file.
                this.configurationFileName = appName + ".tagreader.settings.xml";
                this.init();
                constructed = true;
            }
            finally
            {
                if (!(constructed))
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Same construction guard as the named constructor, but the file name has no application
        /// prefix, so every caller of this overload shares one settings file.
        /// </summary>
        public ConfigForm()
        {
            bool constructed = false;
            try
            {
                this.configurationFileName = "tagreader.settings.xml";
                this.init();
                constructed = true;
            }
            finally
            {
                if (constructed == false)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// components is only assigned inside InitializeComponent, so the null check covers a form
        /// whose setup never got that far.
        /// </summary>
        private void disposeComponents()
        {
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        /// <summary>
        /// Scans the XML as a flat stream of nodes. When an element named hightag, lowtag or
        /// truncation is seen, a flag is raised, and the next Text node is read as that element's
        /// value. Nesting is ignored, so the match is by name alone.
        /// </summary>
        private void readSettings()
        {
            bool readingHighTag = false;
            bool readingLowTag = false;
            bool readingRequestedtruncation = false;

            // If USERPROFILE is unset, GetEnvironmentVariable returns null and Path.Combine throws
            // ArgumentNullException, which escapes to the constructor.
            string configurationFilePath = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("USERPROFILE"),
                this.configurationFileName);

            // A missing file is first written from the current field values, so the read below
            // always finds a file. init sets the defaults before calling here, so a first run
            // saves those defaults.
            if (!(File.Exists(configurationFilePath)))
            {
                this.writeSettings();
            }

            XmlTextReader textReader = new XmlTextReader(configurationFilePath);
            // With no resolver, external entities and DTD references are not fetched while
            // reading.
            textReader.XmlResolver = null;
            // Read moves to the first node; each pass then handles the current node and advances
            // at the bottom, ending when Read reports no more nodes.
            if (textReader.Read())
            {
                while (true)
                {
                    // Declared inside the loop, so each holds a value for one Text node only.
                    string hightag_string;
                    string lowtag_string;

                    // The flag is tested as well as the name because the Text node carries an
                    // empty name. Without the flag, the value after the opening tag would never
                    // match.
                    if (((textReader.Name == "hightag") || readingHighTag))
                    {
                        if (textReader.NodeType == XmlNodeType.Element)
                        {
                            readingHighTag = true;
                        }
                        else
                        {
                            if (((textReader.NodeType == XmlNodeType.Text) && readingHighTag))
                            {
                                // ReadContentAsBoolean follows XML Schema booleans, so "true" and
                                // "1" both give True. Boolean.ToString then yields the "True"
                                // compared below.
                                hightag_string = textReader.ReadContentAsBoolean().ToString();

                                if (hightag_string == "True")
                                {
                                    this.readHighTag = true;
                                    readingHighTag = false;
                                }
                                else
                                {
                                    this.readHighTag = false;
                                    readingHighTag = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Checked only when the current node is not part of a hightag match, so
                        // the three element names are tested in a fixed order.
                        if (((textReader.Name == "lowtag") || readingLowTag))
                        {
                            if (textReader.NodeType == XmlNodeType.Element)
                            {
                                readingLowTag = true;
                            }
                            else
                            {
                                if (((textReader.NodeType == XmlNodeType.Text) && readingLowTag))
                                {
                                    lowtag_string = textReader.ReadContentAsBoolean().ToString();

                                    if (lowtag_string == "True")
                                    {
                                        this.readLowTag = true;
                                        readingLowTag = false;
                                    }
                                    else
                                    {
                                        this.readLowTag = false;
                                        readingLowTag = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Same element-then-Text pattern as the two tag flags, but the text is
                            // read as an integer.
                            if (((textReader.Name == "truncation") || readingRequestedtruncation))
                            {
                                if (textReader.NodeType == XmlNodeType.Element)
                                {
                                    readingRequestedtruncation = true;
                                }
                                else
                                {
                                    if (((textReader.NodeType == XmlNodeType.Text) && readingRequestedtruncation))
                                    {
                                        // ReadContentAsInt throws on non-integer text, and a throw
                                        // leaves the reader unclosed. The value is stored as read,
                                        // with no range check here.
                                        this.selectedTruncationFormatIndex = textReader.ReadContentAsInt();

                                        readingRequestedtruncation = false;
                                    }
                                }
                            }
                        }
                    }
                    // Read is called only after the current node has been handled, so the node
                    // found by the first Read is also examined.
                    if (textReader.Read() == false)
                    {
                        break;
                    }

                }
            }
            // Closing frees the file handle. The change handlers reopen the same path for writing
            // as soon as init assigns the controls.
            textReader.Close();
        }

        /// <summary>
        /// Writes configuration/tagfrequency/{hightag,lowtag} followed by configuration/truncation.
        /// Truncation sits outside tagfrequency, which readSettings accepts because it matches by
        /// element name only. An existing file is overwritten.
        /// </summary>
        private void writeSettings()
        {
            string configurationFilePath = System.IO.Path.Combine(
                 System.Environment.GetEnvironmentVariable("USERPROFILE"), configurationFileName);

            // The XmlTextWriter constructor creates the file or truncates an existing one before
            // anything is written.
            XmlTextWriter xmltw = new XmlTextWriter(configurationFilePath, Encoding.UTF8);
            xmltw.Formatting = Formatting.Indented;
            xmltw.WriteStartDocument();
            xmltw.WriteComment("Tag reader configuration file.");
            xmltw.WriteStartElement("configuration");
            xmltw.WriteStartElement("tagfrequency");
            xmltw.WriteStartElement("hightag");
            // WriteValue on a bool writes the schema form "true" or "false", which
            // ReadContentAsBoolean reads back.
            xmltw.WriteValue(this.readHighTag);
            xmltw.WriteEndElement();
            xmltw.WriteStartElement("lowtag");
            xmltw.WriteValue(this.readLowTag);
            xmltw.WriteEndElement();
            xmltw.WriteEndElement();
            xmltw.WriteStartElement("truncation");
            // Written as decimal digits, for example 3, which ReadContentAsInt reads back
            // unchanged.
            xmltw.WriteValue(this.selectedTruncationFormatIndex);
            xmltw.WriteEndElement();
            // WriteEndDocument closes the still-open configuration element.
            xmltw.WriteEndDocument();
            xmltw.Flush();
            // Flush and Close leave the file complete and unlocked before readSettings or a later
            // save opens it.
            xmltw.Close();
        }

        /// <summary>
        /// Maps the low 4 bits to an uppercase ASCII hex digit. 0..9 add 48 ('0'), and 10..15 add
        /// 55, for example 11 + 55 = 66, 'B'.
        /// </summary>
        private byte nibbleToHexCh(byte nibble)
        {
            // Only the low nibble is kept, so callers can pass a whole byte; for example 0x3C
            // becomes 12.
            nibble = (byte)(nibble & 15);

            if (nibble < 10)
            {
                return (byte)(nibble + 48);
            }
            else
            {
                return (byte)(nibble + 55);
            }
        }

        /// <summary>
        /// 16-bit shift-register checksum over at most len bytes, stopping early at a zero byte.
        /// Each byte is placed in the high 8 bits and shifted out MSB first. When the outgoing bit
        /// differs from the CRC's top bit, 32773 (0x8005) is XORed in. A len of 0 returns 0.
        /// </summary>
        private unsafe ushort messageCRC(sbyte* msg, int len)
        {
            ushort crc = 0;

            if (len != 0)
            {
                do
                {
                    // len counts down before the zero test, so a zero byte ends the loop whatever
                    // budget remains.
                    len--;

                    // The byte is always read at msg[0], and the pointer moves forward at the end
                    // of the pass.
                    sbyte msgByte = msg[0];

                    if (msgByte == 0)
                    {
                        break;
                    }

                    // Only the byte's 8 bits survive in the high half, even when a negative sbyte
                    // sign-extends, because bits above 16 are dropped by the ushort cast.
                    ushort msgWord = (ushort)((ushort)msgByte << 8);

                    byte shiftCount = 0;

                    do
                    {
                        // Bit 15 of the XOR compares the next message bit with the CRC's top bit.
                        // For byte 0x41 with crc 0, msgWord is 0x4100: the first shift leaves crc
                        // 0, and the second sees bit 15 set in 0x8200 and gives crc = 0x8005.
                        if (((msgWord ^ crc) & 32768) != 0)
                        {
                            crc = (ushort)((crc << 1) ^ 32773);
                        }
                        else
                        {
                            crc = (ushort)(crc << 1);
                        }

                        // Moves the next message bit into bit 15 for the following test; after
                        // eight shifts the byte is used up.
                        msgWord = (ushort)(msgWord << 1);
                        shiftCount++;
                    }
                    while (shiftCount < 8);

                    msg = msg + 1;
                }
                while (len != 0);
            }

            return crc;
        }

        /// <summary>
        /// Writes exactly n hex digits, most significant first, into str[0..n-1], and writes no
        /// terminator. For example, value 0x1A3 with n = 4 gives "01A3". Digits beyond n are
        /// dropped.
        /// </summary>
        private unsafe void wordToHexN(byte* str, ushort value, byte n)
        {
            byte i = 0;

            if (n > 0)
            {
                do
                {
                    // Digits are filled from the right. For 0x1A3 with n = 4: i=0 writes
                    // str[3]='3', then str[2]='A', str[1]='1', and str[0]='0' once value has
                    // shifted to zero.
                    str[((n - i) - 1)] = this.nibbleToHexCh((byte)value);
                    // Each shift by 4 brings the next more significant digit into the low nibble
                    // for nibbleToHexCh.
                    value = (ushort)(value >> 4);
                    i = (byte)(i + 1);
                }
                while (i < n);
            }
        }

        /// <summary>
        /// Returns 1 and stores 0..15 in *result for a valid hex digit. Otherwise it returns 0 and
        /// leaves *result untouched.
        /// </summary>
        private unsafe int hexChToNibble(int* result, sbyte ch)
        {
            // 48..57 are '0'..'9', so subtracting 48 gives 0..9.
            if ((ch >= 48) && (ch <= 57))
            {
                *result = ch - 48;
               return 1;
            }
            else
            {
                // 65..70 are 'A'..'F' and 97..102 are 'a'..'f'.
                if (((ch >= 65) && (ch <= 70)) || ((ch >= 97) && (ch <= 102)))
                {
                    *result = (ch & -33) - 55;
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the local clock in milliseconds counted from DateTime's tick origin.
        /// </summary>
        private int getMilliSecs()
        {
            DateTime dToday = DateTime.Now;
            long lg = dToday.Ticks;
            // One millisecond is 10000 ticks of 100 ns each.
            long lgTicksToMilliseconds = lg / 10000;
            // The full millisecond count is far larger than int can hold. In an unchecked context
            // the cast keeps only the low 32 bits, so the value wraps and can be negative.
            return (int)lgTicksToMilliseconds;
        }

        /// <summary>
        /// Convenience overload that forwards the stored m_lastGoodPort to the int overload.
        /// </summary>
        private void cmdSynchronise()
        {
            cmdSynchronise(m_lastGoodPort);
           
        }

        /// <summary>
        /// initialised is set before the controls are loaded, so the assignments at the end fire
        /// the change handlers. Those handlers copy the loaded values back and save again. The
        /// combo box is set before the checkboxes so that the saves see the loaded tag flags.
        /// </summary>
        private void init()
        {
            // Must run first: the combo box items are counted below, and the controls are assigned
            // at the end.
            this.InitializeComponent();
            this.initialised = true;
            // These defaults are what writeSettings saves when no file exists yet, and they stand
            // for any element the file lacks.
            this.selectedTruncationFormatIndex = 0;
            this.readHighTag = true;
            this.readLowTag = true;
            this.readSettings();

            int i = this.selectedTruncationFormatIndex;
            // For example, a file holding truncation 7 is outside the six items, so the index
            // becomes 0 and the corrected file is saved at once.
            if ((i < 0) || (i >= this.comboBoxTruncationFormat.Items.Count))
            {
                this.selectedTruncationFormatIndex = 0;
                this.writeSettings();
            }
            this.comboBoxTruncationFormat.SelectedIndex = this.selectedTruncationFormatIndex;
            // The designer already sets both boxes to Checked, and CheckedChanged fires only on an
            // actual change, so these two lines trigger a save only when a loaded flag is false.
            this.checkBoxHighTagFreq.Checked = this.readHighTag;
            this.checkBoxLowTagFreq.Checked = this.readLowTag;
        }

        /// <summary>
        /// Builds and lays out the controls and wires the change and click handlers. Both
        /// checkboxes start Checked, and the combo box gets six fixed formats whose positions are
        /// the stored indexes.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigForm));
            this.panelContent = new System.Windows.Forms.Panel();
            this.pictureBoxExclamation = new System.Windows.Forms.PictureBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panelSettings = new System.Windows.Forms.Panel();
            this.groupBoxTagFreq = new System.Windows.Forms.GroupBox();
            this.checkBoxHighTagFreq = new System.Windows.Forms.CheckBox();
            this.checkBoxLowTagFreq = new System.Windows.Forms.CheckBox();
            this.groupBoxTagTruncation = new System.Windows.Forms.GroupBox();
            this.labelTruncationFormat = new System.Windows.Forms.Label();
            this.comboBoxTruncationFormat = new System.Windows.Forms.ComboBox();
            this.groupBoxTestSettings = new System.Windows.Forms.GroupBox();
            this.labelTestCode2 = new System.Windows.Forms.Label();
            this.labelTestCode1 = new System.Windows.Forms.Label();
            this.textBoxTestCode2 = new System.Windows.Forms.TextBox();
            this.textBoxTestCode1 = new System.Windows.Forms.TextBox();
            this.buttonTestSettings = new System.Windows.Forms.Button();
            this.pictureBoxTag = new System.Windows.Forms.PictureBox();
            this.labelDescription = new System.Windows.Forms.Label();
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.panel2 = new System.Windows.Forms.Panel();
            this.panelContent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxExclamation)).BeginInit();
            this.panel1.SuspendLayout();
            this.panelSettings.SuspendLayout();
            this.groupBoxTagFreq.SuspendLayout();
            this.groupBoxTagTruncation.SuspendLayout();
            this.groupBoxTestSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxTag)).BeginInit();
            this.SuspendLayout();
            this.panelContent.BackColor = System.Drawing.Color.White;
            this.panelContent.Controls.Add(this.pictureBoxExclamation);
            this.panelContent.Controls.Add(this.panel1);
            this.panelContent.Controls.Add(this.labelDescription);
            this.panelContent.Location = new System.Drawing.Point(-5, -2);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new System.Drawing.Size(525, 450);
            this.panelContent.TabIndex = 2;
            this.pictureBoxExclamation.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBoxExclamation.BackgroundImage")));
            this.pictureBoxExclamation.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pictureBoxExclamation.Location = new System.Drawing.Point(4, 3);
            this.pictureBoxExclamation.Name = "pictureBoxExclamation";
            this.pictureBoxExclamation.Size = new System.Drawing.Size(22, 23);
            this.pictureBoxExclamation.TabIndex = 7;
            this.pictureBoxExclamation.TabStop = false;
            this.panel1.BackColor = System.Drawing.Color.Gainsboro;
            this.panel1.Controls.Add(this.panelSettings);
            this.panel1.Location = new System.Drawing.Point(20, 32);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(424, 328);
            this.panel1.TabIndex = 6;
            this.panelSettings.BackColor = System.Drawing.Color.WhiteSmoke;
            this.panelSettings.Controls.Add(this.groupBoxTagFreq);
            this.panelSettings.Controls.Add(this.groupBoxTagTruncation);
            this.panelSettings.Controls.Add(this.groupBoxTestSettings);
            this.panelSettings.Controls.Add(this.pictureBoxTag);
            this.panelSettings.Location = new System.Drawing.Point(1, 1);
            this.panelSettings.Name = "panelSettings";
            this.panelSettings.Size = new System.Drawing.Size(422, 326);
            this.panelSettings.TabIndex = 6;
            this.groupBoxTagFreq.BackColor = System.Drawing.Color.WhiteSmoke;
            this.groupBoxTagFreq.Controls.Add(this.checkBoxHighTagFreq);
            this.groupBoxTagFreq.Controls.Add(this.checkBoxLowTagFreq);
            this.groupBoxTagFreq.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxTagFreq.ForeColor = System.Drawing.Color.Gray;
            this.groupBoxTagFreq.Location = new System.Drawing.Point(95, 103);
            this.groupBoxTagFreq.Name = "groupBoxTagFreq";
            this.groupBoxTagFreq.Size = new System.Drawing.Size(297, 87);
            this.groupBoxTagFreq.TabIndex = 9;
            this.groupBoxTagFreq.TabStop = false;
            this.groupBoxTagFreq.Text = "Tag Types Returned";

            this.checkBoxHighTagFreq.AutoSize = true;
            this.checkBoxHighTagFreq.Checked = true;
            this.checkBoxHighTagFreq.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxHighTagFreq.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.checkBoxHighTagFreq.Location = new System.Drawing.Point(14, 54);
            this.checkBoxHighTagFreq.Name = "checkBoxHighTagFreq";
          
            this.checkBoxHighTagFreq.Size = new System.Drawing.Size(146, 19);
            this.checkBoxHighTagFreq.TabIndex = 1;
            this.checkBoxHighTagFreq.Text = "Read 13.56 MHz tags";
            this.checkBoxHighTagFreq.UseVisualStyleBackColor = true;
            this.checkBoxHighTagFreq.CheckedChanged += new System.EventHandler(this.checkBoxHighTagFreq_CheckedChanged);
            this.checkBoxLowTagFreq.AutoSize = true;
            this.checkBoxLowTagFreq.Checked = true;
            this.checkBoxLowTagFreq.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxLowTagFreq.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.checkBoxLowTagFreq.Location = new System.Drawing.Point(14, 30);
            this.checkBoxLowTagFreq.Name = "checkBoxLowTagFreq";
           
            this.checkBoxLowTagFreq.Size = new System.Drawing.Size(133, 19);
            this.checkBoxLowTagFreq.TabIndex = 0;
            this.checkBoxLowTagFreq.Text = "Read 125 kHz tags";
            this.checkBoxLowTagFreq.UseVisualStyleBackColor = true;
            this.checkBoxLowTagFreq.CheckedChanged += new System.EventHandler(this.checkBoxLowTagFreq_CheckedChanged);
            this.groupBoxTagTruncation.Controls.Add(this.labelTruncationFormat);
            this.groupBoxTagTruncation.Controls.Add(this.comboBoxTruncationFormat);
            this.groupBoxTagTruncation.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxTagTruncation.ForeColor = System.Drawing.Color.Gray;
            this.groupBoxTagTruncation.Location = new System.Drawing.Point(95, 14);
            this.groupBoxTagTruncation.Name = "groupBoxTagTruncation";
            this.groupBoxTagTruncation.Size = new System.Drawing.Size(297, 83);
            this.groupBoxTagTruncation.TabIndex = 8;
            this.groupBoxTagTruncation.TabStop = false;
            this.groupBoxTagTruncation.Text = "Tag Truncation (Max tagcode size)";
            this.labelTruncationFormat.AutoSize = true;
            this.labelTruncationFormat.Location = new System.Drawing.Point(14, 37);
            this.labelTruncationFormat.Name = "labelTruncationFormat";
            this.labelTruncationFormat.Size = new System.Drawing.Size(52, 14);
            this.labelTruncationFormat.TabIndex = 12;
            this.labelTruncationFormat.Text = "Format : ";
            this.comboBoxTruncationFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTruncationFormat.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.comboBoxTruncationFormat.ForeColor = System.Drawing.Color.Gray;
            this.comboBoxTruncationFormat.FormattingEnabled = true;
            this.comboBoxTruncationFormat.IntegralHeight = false;
            object[] truncationFormats = new object[] {
                        "Untruncated",
                        "Standard 16-bit",
                        "Standard 24-bit",
                        "Standard 32-bit",
                        "Standard 40-bit",
                        "Standard 52-bit"};
            this.comboBoxTruncationFormat.Items.AddRange(truncationFormats);
            this.comboBoxTruncationFormat.Location = new System.Drawing.Point(75, 34);
            this.comboBoxTruncationFormat.Name = "comboBoxTruncationFormat";
            this.comboBoxTruncationFormat.Size = new System.Drawing.Size(204, 22);
            this.comboBoxTruncationFormat.TabIndex = 0;
            this.comboBoxTruncationFormat.SelectedIndexChanged += new System.EventHandler(this.comboBoxTruncationFormat_SelectedIndexChanged);
            this.groupBoxTestSettings.BackColor = System.Drawing.Color.WhiteSmoke;
            this.groupBoxTestSettings.Controls.Add(this.labelTestCode2);
            this.groupBoxTestSettings.Controls.Add(this.labelTestCode1);
            this.groupBoxTestSettings.Controls.Add(this.textBoxTestCode2);
            this.groupBoxTestSettings.Controls.Add(this.textBoxTestCode1);
            this.groupBoxTestSettings.Controls.Add(this.buttonTestSettings);
            this.groupBoxTestSettings.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxTestSettings.ForeColor = System.Drawing.Color.Gray;
            this.groupBoxTestSettings.Location = new System.Drawing.Point(95, 196);
            this.groupBoxTestSettings.Name = "groupBoxTestSettings";
            this.groupBoxTestSettings.Size = new System.Drawing.Size(297, 109);
            this.groupBoxTestSettings.TabIndex = 7;
            this.groupBoxTestSettings.TabStop = false;
            this.groupBoxTestSettings.Text = "Test Settings";
            this.labelTestCode2.AutoSize = true;
            this.labelTestCode2.Location = new System.Drawing.Point(14, 57);
            this.labelTestCode2.Name = "labelTestCode2";
            this.labelTestCode2.Size = new System.Drawing.Size(46, 14);
            this.labelTestCode2.TabIndex = 11;
            this.labelTestCode2.Text = "Tag 2 : ";
            this.labelTestCode1.AutoSize = true;
            this.labelTestCode1.Location = new System.Drawing.Point(14, 28);
            this.labelTestCode1.Name = "labelTestCode1";
            this.labelTestCode1.Size = new System.Drawing.Size(46, 14);
            this.labelTestCode1.TabIndex = 10;
            this.labelTestCode1.Text = "Tag 1 : ";
            this.textBoxTestCode2.Location = new System.Drawing.Point(75, 54);
            this.textBoxTestCode2.Name = "textBoxTestCode2";
            this.textBoxTestCode2.Size = new System.Drawing.Size(204, 20);
            this.textBoxTestCode2.TabIndex = 9;
            this.textBoxTestCode1.Location = new System.Drawing.Point(75, 28);
            this.textBoxTestCode1.Name = "textBoxTestCode1";
            this.textBoxTestCode1.Size = new System.Drawing.Size(204, 20);
            this.textBoxTestCode1.TabIndex = 8;
            this.buttonTestSettings.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.buttonTestSettings.Location = new System.Drawing.Point(204, 80);
            this.buttonTestSettings.Name = "buttonTestSettings";
            this.buttonTestSettings.Size = new System.Drawing.Size(75, 23);
            this.buttonTestSettings.TabIndex = 7;
            this.buttonTestSettings.Text = "Test Read";
            this.buttonTestSettings.UseVisualStyleBackColor = true;
            this.buttonTestSettings.Click += new System.EventHandler(this.buttonTestSettings_Click);
            this.pictureBoxTag.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBoxTag.BackgroundImage")));
            this.pictureBoxTag.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pictureBoxTag.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBoxTag.InitialImage")));
            this.pictureBoxTag.Location = new System.Drawing.Point(12, 14);
            this.pictureBoxTag.Name = "pictureBoxTag";
            this.pictureBoxTag.Size = new System.Drawing.Size(66, 63);
            this.pictureBoxTag.TabIndex = 3;
            this.pictureBoxTag.TabStop = false;
            this.labelDescription.AutoSize = true;
            this.labelDescription.Location = new System.Drawing.Point(32, 7);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(428, 14);
            this.labelDescription.TabIndex = 2;
            this.labelDescription.Text = "Configure the behaviour of the tag reader and the tag codes that are returned";
            this.panel2.BackColor = System.Drawing.Color.Snow;
            this.panel2.Location = new System.Drawing.Point(10, 10);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(491, 425);
            this.panel2.TabIndex = 3;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.HotTrack;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(463, 369);
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.panel2);
            this.Font = new System.Drawing.Font("Lucida Sans", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ConfigForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Tag Reader Configuration";
            this.panelContent.ResumeLayout(false);
            this.panelContent.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxExclamation)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panelSettings.ResumeLayout(false);
            this.groupBoxTagFreq.ResumeLayout(false);
            this.groupBoxTagFreq.PerformLayout();
            this.groupBoxTagTruncation.ResumeLayout(false);
            this.groupBoxTagTruncation.PerformLayout();
            this.groupBoxTestSettings.ResumeLayout(false);
            this.groupBoxTestSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxTag)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The initialised guard skips the CheckedChanged raised while InitializeComponent sets
        /// Checked = true. Otherwise a save would happen before the settings were loaded.
        /// </summary>
        private void checkBoxLowTagFreq_CheckedChanged(object sender, System.EventArgs e)
        {
            if ((this.initialised == true))
            {
                CheckBox checkBox = (CheckBox)sender;
                // The field copies the box state first, so writeSettings saves the new value
                // together with the other two current fields.
                this.readLowTag = checkBox.Checked;
                this.writeSettings();
            }
        }

        /// <summary>
        /// Same guard and save as the low-frequency handler, applied to readHighTag.
        /// </summary>
        private void checkBoxHighTagFreq_CheckedChanged(object sender, System.EventArgs e)
        {
            if ((this.initialised == true))
            {
                CheckBox checkBox = (CheckBox)sender;
                this.readHighTag = checkBox.Checked;
                this.writeSettings();
            }
        }

        /// <summary>
        /// Every selection change rewrites the whole file with all three current values.
        /// </summary>
        private void comboBoxTruncationFormat_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if ((this.initialised == true))
            {
                ComboBox comboBox = (ComboBox)sender;
                // SelectedIndex is always in 0..5 here, because the DropDownList style only allows
                // choosing a listed item.
                this.selectedTruncationFormatIndex = comboBox.SelectedIndex;
                this.writeSettings();
            }
        }

        /// <summary>
        /// Expects cmdReadTag to return text of the form "x:code;y:code". The part after the first
        /// colon of each of the first two entries is shown.
        /// </summary>
        private unsafe void buttonTestSettings_Click(object sender, System.EventArgs e)
        {
            // Whatever cmdReadTag returns is turned into a managed string before it is parsed.
            string tagdata = new string(this.cmdReadTag());
            String[] tagsDetails = tagdata.Split(';');

            // For "A:1234;B:5678" this yields "1234" and "5678". Text with fewer than two ';'
            // entries, or an entry without ':', throws IndexOutOfRangeException here or below.
            String[] tag1 = tagsDetails[0].Split(':');
            String[] tag2 = tagsDetails[1].Split(':');

            textBoxTestCode1.Text = tag1[1];
            textBoxTestCode2.Text = tag2[1];

        }

        /// <summary>
        /// When disposing, the components container (which owns the serial port) is released first.
        /// The finally block ensures the base form is disposed even if that throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The disposing path also releases managed components; the finalizer path passes false
            // and leaves them alone.
            if (disposing)
            {
                try
                {
                    this.disposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // With disposing false only the base form's own cleanup runs.
                base.Dispose(false);
            }
        }

    }
}
