/*
 * Drives Form1 through its private controls, reached by reflection, with the driver's module list,
 * received text and sent bytes supplied through environment variables and two temporary files.
 * Each test gets a freshly built and shown form from the constructor and Dispose removes the form
 * and files. Parallel runs are disabled because the environment variables are process-wide.
 * WaitFor pumps the message loop while polling, so the reader thread's output reaches listBox1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EasyI2C;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace EasyI2C.Tests
{
	/// <summary>
	/// Drives the real Form1, shown under Xvfb, against the stand-in driver in stubs/.
	/// </summary>
	public class Form1Tests:IDisposable
	{
		readonly string rx=Path.GetTempFileName();
		readonly string tx=Path.GetTempFileName();
		readonly Form1 form;

		public Form1Tests()
		{
			// Semicolon-separated names; the load test expects exactly these two entries in
			// lbDevices.
			Environment.SetEnvironmentVariable("FTD2XX_MODULES","Analyzer A;Analyzer B");
			Environment.SetEnvironmentVariable("FTD2XX_RX",rx);
			Environment.SetEnvironmentVariable("FTD2XX_TX",tx);
			form=new Form1();
			form.Show();
		}

		public void Dispose()
		{
			form.Dispose();
			File.Delete(rx);
			File.Delete(tx);
		}

		T Get<T>(string name)
		{
			// GetField returns null for an unknown name, so a mistyped field name fails with
			// NullReferenceException rather than a clear message.
			return (T)typeof(Form1).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form);
		}

		string[] Items(string listBox)
		{
			return Get<ListBox>(listBox).Items.Cast<object>().Select(o=>o.ToString()).ToArray();
		}

		void Press(Keys key)
		{
			// Calls the protected Control.OnKeyDown so the form's key handling runs without real
			// keyboard input.
			typeof(Control).GetMethod("OnKeyDown",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(form,new object[]{new KeyEventArgs(key)});
		}

		void WaitFor(Func<bool> done)
		{
			Stopwatch sw=Stopwatch.StartNew();
			// Polls every 10 ms for up to 5000 ms; if the condition still fails, the Assert after
			// the loop fails the test instead of hanging.
			while(!done()&&sw.ElapsedMilliseconds<5000)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.True(done());
		}

		void Start(int module,int mode)
		{
			Get<ListBox>("lbDevices").SelectedIndex=module;
			Get<ListBox>("lbMode").SelectedIndex=mode;
			Get<Button>("btnStartStop").PerformClick();
		}

		[Fact]
		public void LoadListsModesAndModulesAndScanRereadsTheModules()
		{
			Assert.Equal(new[]{"Standard Mode (100 kHz)","Fast Mode (400 kHz)"},Items("lbMode"));
			Assert.Equal(new[]{"Analyzer A","Analyzer B"},Items("lbDevices"));
			// Setting an environment variable to an empty string removes it, so the rescan finds
			// no modules.
			Environment.SetEnvironmentVariable("FTD2XX_MODULES","");
			Get<Button>("bscan").PerformClick();
			Assert.Empty(Items("lbDevices"));
		}

		[Fact]
		public void SelectingAModuleShowsTheOperatingModes()
		{
			Assert.False(Get<ListBox>("lbMode").Visible);
			Get<ListBox>("lbDevices").SelectedIndex=1;
			Assert.True(Get<ListBox>("lbMode").Visible);
			Assert.True(Get<Label>("label3").Visible);
		}

		[Fact]
		public void StartShowsBusActivityUntilStop()
		{
			File.WriteAllText(rx,"S A0 W\r\nP\n");
			Get<CheckBox>("cbAutoScroll").Checked=true;
			Start(0,1);
			WaitFor(()=>Items("listBox1").Length==2);
			Assert.Equal(new[]{"S A0 W","P"},Items("listBox1"));
			// Starting with mode index 1 wrote exactly one byte, 1.
			Assert.Equal(new byte[]{1},File.ReadAllBytes(tx));
			// The half line is sent, then finished 200 ms later, to check both pieces join into
			// one entry, "S A1 R". That makes 2 + 1 + 20 = 23 entries, and auto-scroll must then
			// have moved TopIndex off zero.
			File.AppendAllText(rx,"S A1 ");
			Thread.Sleep(200);
			File.AppendAllText(rx,"R\r\n"+string.Concat(Enumerable.Repeat("x\r\n",20)));
			WaitFor(()=>Items("listBox1").Length==23);
			Assert.Equal("S A1 R",Items("listBox1")[2]);
			Assert.True(Get<ListBox>("listBox1").TopIndex>0);
			Get<Button>("btnStartStop").PerformClick();
			// Checked right after the click, so stopping must have ended the reader thread before
			// the click returned.
			Assert.False(Get<Thread>("thrdReader").IsAlive);
			Assert.Equal("START",Get<Button>("btnStartStop").Text);
		}

		[Fact]
		public void StartWithoutSelectionOrListedModuleStartsNothing()
		{
			Get<Button>("btnStartStop").PerformClick();
			Assert.Equal(new[]{"Select a module and an operating mode first."},Items("listBox1"));
			// lbDevices is not rescanned, so index 0 still names "Analyzer A", which is no longer
			// listed; opening fails with status 2 and no thread is created.
			Environment.SetEnvironmentVariable("FTD2XX_MODULES","Analyzer B");
			Start(0,0);
			Assert.Equal("Module could not be opened (status 2).",Items("listBox1")[1]);
			Assert.Equal("START",Get<Button>("btnStartStop").Text);
			Assert.Null(Get<Thread>("thrdReader"));
		}

		[Fact]
		public void KeyCClearsTheLogAndKeySStartsAndStops()
		{
			File.WriteAllText(rx,"S A0 W\r\n");
			Get<ListBox>("lbDevices").SelectedIndex=0;
			Get<ListBox>("lbMode").SelectedIndex=0;
			// The first S starts reading; after one line arrives the second S stops it.
			Press(Keys.S);
			WaitFor(()=>Items("listBox1").Length==1);
			Press(Keys.S);
			Assert.Equal("START",Get<Button>("btnStartStop").Text);
			Assert.False(Get<Thread>("thrdReader").IsAlive);
			Press(Keys.C);
			Assert.Empty(Items("listBox1"));
		}

		[Fact]
		public void SaveLogWritesTheResultsToTheChosenFile()
		{
			string log=Path.Combine(Path.GetTempPath(),Guid.NewGuid()+".log");
			Get<ListBox>("listBox1").Items.AddRange(new object[]{"S A0 W","P"});
			// Clicking Save blocks in a modal dialog, so this timer ticks inside that dialog's
			// loop, finds the open form other than the main one, types the path into its focused
			// control and accepts.
			System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=500};
			timer.Tick+=delegate
			{
				Form dialog=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f!=form);
				if(dialog==null)
				{
					return;
				}
				timer.Stop();
				dialog.ActiveControl.Text=log;
				dialog.AcceptButton.PerformClick();
			};
			timer.Start();
			Get<Button>("bSave").PerformClick();
			Assert.Equal(new[]{"S A0 W","P"},File.ReadAllLines(log));
			File.Delete(log);
		}
	}
}
