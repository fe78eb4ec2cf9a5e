/*
 * Provides a window for watching bus activity reported by a module reached through the driver
 * calls in Module1. On load it lists the modes and the modules. Picking a module reveals the mode
 * list. START opens the module by its description, sends the mode index as one byte and launches a
 * background reader; the reader splits incoming bytes into lines and posts them to the Results
 * list. The handle Module1.myFtHandle, the flag bContinue and the event Module1.ev are shared
 * between the form's thread and the reader. Stopping always ends the reader before the handle is
 * closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;

namespace EasyI2C
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		private TextBox tbMaxCount;
		private TextBox tbValue;
		private Label labelMaxCount;
		private Label labelValue;
		private CheckBox cbOption1;
		private CheckBox cbOption2;
		private Label label4;
		private CheckBox cbAutoScroll;
		unsafe private byte c;
		private bool extra;
		private Button btnStartStop;
		private Button bscan;
		private Thread thrdReader;
		private ListBox lbDevices;
		/// <summary>
		/// Loop flag for ReadingProc; cleared only by StopThread.
		/// </summary>
		private bool bContinue;
		/// <summary>
		/// Open flag for FT_OpenEx, set by FillDeviceList to match how the names were listed.
		/// </summary>
		private uint dwOpenFlags;
		unsafe private ManualResetEvent ev;
		private Label label2;
		private Label label1;
		private Button bSave;
		private ListBox lbMode;
		private Label label3;
		private ListBox listBox1;
		protected SaveFileDialog saveFileDialog1;
		private Container components;

		public Form1()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Ends the reader before the form's components are released.
		/// </summary>
		unsafe protected override void Dispose(bool disposing)
		{
			StopThread();
			if(disposing&&(components!=null))
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnStartStop=new Button();
			this.bscan=new Button();
			this.lbDevices=new ListBox();
			this.label2=new Label();
			this.label1=new Label();
			this.bSave=new Button();
			this.lbMode=new ListBox();
			this.label3=new Label();
			this.listBox1=new ListBox();
			this.saveFileDialog1=new SaveFileDialog();
			this.cbAutoScroll=new CheckBox();
			this.tbMaxCount=new TextBox();
			this.tbValue=new TextBox();
			this.labelMaxCount=new Label();
			this.labelValue=new Label();
			this.cbOption1=new CheckBox();
			this.cbOption2=new CheckBox();
			this.label4=new Label();
			this.SuspendLayout();
			//
			// btnStartStop
			//
			this.btnStartStop.Location=new System.Drawing.Point(304,12);
			this.btnStartStop.Margin=new System.Windows.Forms.Padding(1,2,1,2);
			this.btnStartStop.Name="btnStartStop";
			this.btnStartStop.Size=new System.Drawing.Size(60,20);
			this.btnStartStop.TabIndex=4;
			this.btnStartStop.Text="START";
			this.btnStartStop.Click+=new System.EventHandler(this.bStartStop_Click);
			//
			// bscan
			//
			this.bscan.Location=new System.Drawing.Point(106,12);
			this.bscan.Name="bscan";
			this.bscan.Size=new System.Drawing.Size(57,20);
			this.bscan.TabIndex=1;
			this.bscan.Text="SCAN";
			this.bscan.Click+=new System.EventHandler(this.bscan_Click);
			//
			// lbDevices
			//
			this.lbDevices.ItemHeight=16;
			this.lbDevices.Location=new System.Drawing.Point(14,46);
			this.lbDevices.Name="lbDevices";
			this.lbDevices.Size=new System.Drawing.Size(149,68);
			this.lbDevices.TabIndex=2;
			this.lbDevices.SelectedIndexChanged+=new System.EventHandler(this.lbDevices_SelectedIndexChanged);
			//
			// label2
			//
			this.label2.Location=new System.Drawing.Point(12,15);
			this.label2.Name="label2";
			this.label2.Size=new System.Drawing.Size(67,21);
			this.label2.TabIndex=0;
			this.label2.Text="Module:";
			//
			// label1
			//
			this.label1.Location=new System.Drawing.Point(500,111);
			this.label1.Name="label1";
			this.label1.Size=new System.Drawing.Size(57,21);
			this.label1.TabIndex=0;
			this.label1.Text="Results:";
			//
			// bSave
			//
			this.bSave.Location=new System.Drawing.Point(564,106);
			this.bSave.Name="bSave";
			this.bSave.Size=new System.Drawing.Size(77,23);
			this.bSave.TabIndex=8;
			this.bSave.Text="Save Log";
			this.bSave.Click+=new System.EventHandler(this.bSave_Click);
			//
			// lbMode
			//
			this.lbMode.ItemHeight=16;
			this.lbMode.Location=new System.Drawing.Point(191,46);
			this.lbMode.Name="lbMode";
			this.lbMode.Size=new System.Drawing.Size(173,68);
			this.lbMode.TabIndex=3;
			this.lbMode.Visible=false;
			this.lbMode.SelectedIndexChanged+=new System.EventHandler(this.lbMode_SelectedIndexChanged);
			//
			// label3
			//
			this.label3.Location=new System.Drawing.Point(187,15);
			this.label3.Name="label3";
			this.label3.Size=new System.Drawing.Size(112,21);
			this.label3.TabIndex=0;
			this.label3.Text="Operating Mode:";
			this.label3.Visible=false;
			//
			// listBox1
			//
			this.listBox1.Anchor=((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Bottom)|System.Windows.Forms.AnchorStyles.Left)|System.Windows.Forms.AnchorStyles.Right)));
			this.listBox1.CausesValidation=false;
			this.listBox1.Cursor=System.Windows.Forms.Cursors.Default;
			this.listBox1.Font=new System.Drawing.Font("Lucida Sans Typewriter",8F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,((System.Byte)(0)));
			this.listBox1.HorizontalExtent=600;
			this.listBox1.HorizontalScrollbar=true;
			this.listBox1.ImeMode=System.Windows.Forms.ImeMode.Off;
			this.listBox1.ItemHeight=15;
			this.listBox1.Location=new System.Drawing.Point(16,137);
			this.listBox1.Name="listBox1";
			this.listBox1.ScrollAlwaysVisible=true;
			this.listBox1.SelectionMode=System.Windows.Forms.SelectionMode.MultiSimple;
			this.listBox1.Size=new System.Drawing.Size(627,124);
			this.listBox1.TabIndex=0;
			this.listBox1.TabStop=false;
			//
			// saveFileDialog1
			//
			this.saveFileDialog1.AutoUpgradeEnabled=false;
			this.saveFileDialog1.CheckPathExists=false;
			this.saveFileDialog1.DefaultExt="txt";
			this.saveFileDialog1.Filter="Log Files|*.log";
			this.saveFileDialog1.InitialDirectory="C:\\";
			this.saveFileDialog1.SupportMultiDottedExtensions=true;
			this.saveFileDialog1.Title="Save Bus Activity Log";
			//
			// cbAutoScroll
			//
			this.cbAutoScroll.AutoSize=true;
			this.cbAutoScroll.Location=new System.Drawing.Point(380,12);
			this.cbAutoScroll.Name="cbAutoScroll";
			this.cbAutoScroll.Size=new System.Drawing.Size(273,21);
			this.cbAutoScroll.TabIndex=5;
			this.cbAutoScroll.Text="Always show latest results (auto-scroll)";
			this.cbAutoScroll.UseVisualStyleBackColor=true;
			//
			// tbMaxCount
			//
			this.tbMaxCount.Enabled=false;
			this.tbMaxCount.Location=new System.Drawing.Point(380,55);
			this.tbMaxCount.Name="tbMaxCount";
			this.tbMaxCount.Size=new System.Drawing.Size(114,22);
			this.tbMaxCount.TabIndex=6;
			this.tbMaxCount.Visible=false;
			//
			// tbValue
			//
			this.tbValue.Enabled=false;
			this.tbValue.Location=new System.Drawing.Point(380,103);
			this.tbValue.Name="tbValue";
			this.tbValue.Size=new System.Drawing.Size(113,22);
			this.tbValue.TabIndex=7;
			this.tbValue.Visible=false;
			//
			// labelMaxCount
			//
			this.labelMaxCount.Enabled=false;
			this.labelMaxCount.Location=new System.Drawing.Point(377,38);
			this.labelMaxCount.Name="labelMaxCount";
			this.labelMaxCount.Size=new System.Drawing.Size(116,13);
			this.labelMaxCount.TabIndex=0;
			this.labelMaxCount.Text="PWM Max Count:";
			this.labelMaxCount.Visible=false;
			//
			// labelValue
			//
			this.labelValue.Enabled=false;
			this.labelValue.Location=new System.Drawing.Point(377,85);
			this.labelValue.Name="labelValue";
			this.labelValue.Size=new System.Drawing.Size(116,17);
			this.labelValue.TabIndex=9;
			this.labelValue.Text="PWM Value:";
			this.labelValue.Visible=false;
			//
			// cbOption1
			//
			this.cbOption1.AutoSize=true;
			this.cbOption1.Location=new System.Drawing.Point(504,37);
			this.cbOption1.Name="cbOption1";
			this.cbOption1.Size=new System.Drawing.Size(96,21);
			this.cbOption1.TabIndex=10;
			this.cbOption1.Text="Fast Mode";
			this.cbOption1.UseVisualStyleBackColor=true;
			this.cbOption1.Visible=false;
			//
			// cbOption2
			//
			this.cbOption2.AutoSize=true;
			this.cbOption2.Location=new System.Drawing.Point(504,69);
			this.cbOption2.Name="cbOption2";
			this.cbOption2.Size=new System.Drawing.Size(106,21);
			this.cbOption2.TabIndex=11;
			this.cbOption2.Text="Dual Output";
			this.cbOption2.UseVisualStyleBackColor=true;
			this.cbOption2.Visible=false;
			//
			// label4
			//
			this.label4.AutoSize=true;
			this.label4.Location=new System.Drawing.Point(11,117);
			this.label4.Name="label4";
			this.label4.Size=new System.Drawing.Size(486,17);
			this.label4.TabIndex=12;
			this.label4.Text="(Press \'C\' at any time to clear the log window. Press \'S\' to toggle Start/Stop.)";
			//
			// Form1
			//
			this.AutoScaleBaseSize=new System.Drawing.Size(6,15);
			this.ClientSize=new System.Drawing.Size(657,302);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.cbOption2);
			this.Controls.Add(this.cbOption1);
			this.Controls.Add(this.labelValue);
			this.Controls.Add(this.labelMaxCount);
			this.Controls.Add(this.tbValue);
			this.Controls.Add(this.tbMaxCount);
			this.Controls.Add(this.cbAutoScroll);
			this.Controls.Add(this.listBox1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.lbMode);
			this.Controls.Add(this.bSave);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.bscan);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.lbDevices);
			this.Controls.Add(this.btnStartStop);
			this.KeyPreview=true;
			this.Location=new System.Drawing.Point(56,48);
			this.Name="Form1";
			this.Text="EasyI2C (TM) Protocol Analyzer - v1.003";
			this.Load+=new System.EventHandler(this.Form1_Load);
			this.KeyDown+=new System.Windows.Forms.KeyEventHandler(this.Form_KeyDown);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}

		unsafe void ClosePort()
		{
			// Zero means no open module; resetting it makes repeated calls do nothing.
			if(Module1.myFtHandle!=0)
			{
				Module1.FT_Close(Module1.myFtHandle);
				Module1.myFtHandle=0;
			}
		}

		unsafe void StopThread()
		{
			// Setting the event wakes the reader from its 50 ms wait, so it sees the cleared flag
			// at once.
			bContinue=false;
			if(Module1.ev!=null)
			{
				Module1.SetEvent(Module1.ev);
			}
			if((thrdReader!=null)&&thrdReader.IsAlive)
			{
				// Waits up to one second for the reader to exit before aborting it.
				if(!thrdReader.Join(new TimeSpan(0,0,1)))
				{
					thrdReader.Abort();
				}
			}
		}

		void StartThread()
		{
			thrdReader=new Thread(new ThreadStart(this.ReadingProc));
			bContinue=true;
			thrdReader.Priority=ThreadPriority.Normal;
			thrdReader.Start();
			// Spins until the new thread has started, so a StopThread right after sees IsAlive and
			// joins it.
			while((thrdReader.ThreadState&ThreadState.Unstarted)!=0){}
		}

		private void bscan_Click(object sender,EventArgs e)
		{
			// Reader and port are shut down before rescanning, and the mode selection is cleared
			// so it starts unselected.
			StopThread();
			ClosePort();
			btnStartStop.Text="START";
			lbMode.SelectedIndex=-1;
			FillDeviceList();
		}

		/// <summary>
		/// The mode is sent only at START, so changing it ends any running session and resets the
		/// button.
		/// </summary>
		private unsafe void lbMode_SelectedIndexChanged(object sender,System.EventArgs e)
		{
			StopThread();
			if(Module1.myFtHandle!=0)
			{
				ClosePort();
			}
			btnStartStop.Text="START";
			labelMaxCount.Enabled=false;
			labelValue.Enabled=false;
			tbMaxCount.Enabled=false;
			tbValue.Enabled=false;
		}

		private void Form1_Load(object sender,System.EventArgs e)
		{
			lbMode.Items.Add("Standard Mode (100 kHz)");
			lbMode.Items.Add("Fast Mode (400 kHz)");
			FillDeviceList();
		}

		/// <summary>
		/// Lists the description of each module the driver sees; START opens the chosen one by it.
		/// </summary>
		unsafe void FillDeviceList()
		{
			uint numDevs=0;
			sbyte* sDevName=stackalloc sbyte[64];
			lbDevices.Items.Clear();
			// The first call only fetches the count; the loop then asks for each description by
			// index.
			Module1.FT_ListDevices(&numDevs,null,Module1.FT_LIST_NUMBER_ONLY);
			for(uint i=0;i<numDevs;i++)
			{
				// The index travels in the pointer argument; the name lands in the 64-byte stack
				// buffer.
				if(Module1.FT_ListDevices((void*)i,sDevName,Module1.FT_LIST_BY_INDEX|Module1.FT_OPEN_BY_DESCRIPTION)==Module1.FT_OK)
				{
					lbDevices.Items.Add(new string(sDevName));
				}
			}
			dwOpenFlags=Module1.FT_OPEN_BY_DESCRIPTION;
		}

		private void lbDevices_SelectedIndexChanged(object sender,System.EventArgs e)
		{
			// The mode list stays hidden until a module is picked.
			label3.Visible=true;
			lbMode.Visible=true;
		}

		/// <summary>
		/// START opens the selected module, sends it the operating mode and starts the reader;
		/// STOP ends the reader and closes the module.
		/// </summary>
		private unsafe void bStartStop_Click(object sender,System.EventArgs e)
		{
			// The button's text doubles as the session state.
			if(btnStartStop.Text=="START")
			{
				if((lbDevices.SelectedIndex<0)||(lbMode.SelectedIndex<0))
				{
					AddResult("Select a module and an operating mode first.");
					return;
				}
				uint ftStatus=Module1.FT_OpenEx(lbDevices.SelectedItem.ToString(),dwOpenFlags,ref Module1.myFtHandle);
				if(ftStatus!=Module1.FT_OK)
				{
					AddResult("Module could not be opened (status "+ftStatus+").");
					return;
				}
				// Index 0 is the standard mode and 1 the fast mode, in the order Form1_Load added
				// them.
				byte mode=(byte)lbMode.SelectedIndex;
				uint dwWritten=0;
				Module1.FT_Write(Module1.myFtHandle,&mode,1,ref dwWritten);
				StartThread();
				btnStartStop.Text="STOP";
			}
			else
			{
				StopThread();
				ClosePort();
				btnStartStop.Text="START";
			}
		}

		/// <summary>
		/// Reads the module's bus activity until bContinue clears; each text line it sends, ended by
		/// CR, LF or CR LF, goes to the Results list on the form's thread.
		/// </summary>
		unsafe void ReadingProc()
		{
			uint dwRxBytes=0;
			bool bCR=false;
			System.Text.StringBuilder sLine=new System.Text.StringBuilder();
			// A stop leaves ev signalled; clearing it lets this reader wait again.
			Module1.ev.Reset();
			while(bContinue)
			{
				Module1.ev.WaitOne(50);
				// On a failed status or an empty queue the loop polls again, about every 50 ms.
				if((Module1.FT_GetQueueStatus(Module1.myFtHandle,ref dwRxBytes)!=Module1.FT_OK)||(dwRxBytes==0))
				{
					continue;
				}
				uint dwRead=0;
				byte[] buf=new byte[dwRxBytes];
				fixed(byte* p=buf)
				{
					Module1.FT_Read(Module1.myFtHandle,p,dwRxBytes,ref dwRead);
				}
				// A line ends at CR, LF or CR LF. For example, "AB\r\nC\n" posts "AB" at the CR,
				// skips the LF because bCR is set, then posts "C". A partial line stays in sLine
				// across reads.
				for(int i=0;i<dwRead;i++)
				{
					// Each byte becomes the char with the same code.
					char ch=(char)buf[i];
					if((ch=='\n')&&bCR)
					{
						bCR=false;
					}
					else if((ch=='\r')||(ch=='\n'))
					{
						// BeginInvoke queues the update on the form's thread without blocking, so
						// a Join in StopThread cannot deadlock with it.
						this.BeginInvoke(new Action<string>(AddResult),sLine.ToString());
						sLine.Length=0;
						bCR=(ch=='\r');
					}
					else
					{
						sLine.Append(ch);
						bCR=false;
					}
				}
			}
		}

		void AddResult(string sLine)
		{
			listBox1.Items.Add(sLine);
			if(cbAutoScroll.Checked)
			{
				// Making the last item the top one scrolls the newest line into view.
				listBox1.TopIndex=listBox1.Items.Count-1;
			}
		}

		private void Form_KeyDown(object sender,System.Windows.Forms.KeyEventArgs e)
		{
			if(e.KeyCode==Keys.C)
			{
				listBox1.Items.Clear();
			}
			else if(e.KeyCode==Keys.S)
			{
				// KeyPreview lets the form see the key first; S reuses the button's toggle logic.
				bStartStop_Click(sender,e);
			}
		}

		private void bSave_Click(object sender,System.EventArgs e)
		{
			if(saveFileDialog1.ShowDialog()==DialogResult.OK)
			{
				using(System.IO.StreamWriter sw=new System.IO.StreamWriter(saveFileDialog1.FileName))
				{
					// Each logged line becomes one line of the file; the using block closes the
					// file.
					foreach(object oLine in listBox1.Items)
					{
						sw.WriteLine(oLine);
					}
				}
			}
		}
	}
}
