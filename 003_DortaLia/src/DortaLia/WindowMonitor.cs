using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
	[DesignerGenerated]
	internal class WindowMonitor : Form
	{
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.Timer _Timer1;

		private WindowWatcher __watcher;

		private WindowFocusWatcher __focus;

		private WebSSOLib.safe _MySafe;

		public object LockProcess;

		public object CheckWindowsLock;

		private List<WebSSOLib.VaultDomain> MyData;

		private List<WebSSOLib.VaultDomain> WorkingData;

		private string DataFilePath;

		private IntPtr LastHandle;

		private readonly AutoResetEvent _lateInitEvent;

		private bool Initialised;

		private bool _windowsIsEnding;

		public WindowMonitor()
		{
			base.Load += WindowMonitor_Load;
			base.Closing += WindowMonitor_Closing;
			base.FormClosing += WindowMonitor_FormClosing;
			this.LockProcess = RuntimeHelpers.GetObjectValue(new object());
			this.CheckWindowsLock = RuntimeHelpers.GetObjectValue(new object());
			this._MySafe = new WebSSOLib.safe();
			this.MyData = new List<WebSSOLib.VaultDomain>();
			this.WorkingData = new List<WebSSOLib.VaultDomain>();
			this.DataFilePath = "";
			this.LastHandle = IntPtr.Zero;
			this._lateInitEvent = new AutoResetEvent(false);
			this.Initialised = false;
			this._windowsIsEnding = false;
			this.InitializeComponent();
		}

		[DebuggerNonUserCode]
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing && this.components != null)
				{
					this.components.Dispose();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		[DebuggerStepThrough]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.Timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			this.AutoScaleDimensions = new SizeF(8f, 16f);
			this.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(0, 0);
			base.FormBorderStyle = FormBorderStyle.None;
			base.Name = "WindowMonitor";
			base.Opacity = 0.0;
			base.ShowIcon = false;
			base.ShowInTaskbar = false;
			base.WindowState = FormWindowState.Minimized;
			this.ResumeLayout(false);
		}

		internal virtual System.Windows.Forms.Timer Timer1
		{
			get
			{
				return this._Timer1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (this._Timer1 != null)
				{
					this._Timer1.Tick -= Timer1_Tick;
				}
				this._Timer1 = value;
				if (this._Timer1 != null)
				{
					this._Timer1.Tick += Timer1_Tick;
				}
			}
		}

		private WindowWatcher _watcher
		{
			get
			{
				return this.__watcher;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (this.__watcher != null)
				{
					this.__watcher.NewWindowCreated -= OnNewWindow;
				}
				this.__watcher = value;
				if (this.__watcher != null)
				{
					this.__watcher.NewWindowCreated += OnNewWindow;
				}
			}
		}

		private WindowFocusWatcher _focus
		{
			get
			{
				return this.__focus;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (this.__focus != null)
				{
					this.__focus.WindowFocused -= WindowFocusWatcher_WindowFocused;
				}
				this.__focus = value;
				if (this.__focus != null)
				{
					this.__focus.WindowFocused += WindowFocusWatcher_WindowFocused;
				}
			}
		}

		private WebSSOLib.safe MySafe
		{
			get
			{
				return this._MySafe;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (this._MySafe != null)
				{
					this._MySafe.CardRemoved -= MySafe_CardRemoved;
					this._MySafe.NewCardSerial -= MySafe_NewCardSerial;
				}
				this._MySafe = value;
				if (this._MySafe != null)
				{
					this._MySafe.CardRemoved += MySafe_CardRemoved;
					this._MySafe.NewCardSerial += MySafe_NewCardSerial;
				}
			}
		}

		protected override void WndProc(ref Message m)
		{
			int msg = m.Msg;
			if (msg != 17)
			{
				if (msg == 22 && m.WParam != IntPtr.Zero)
				{
					this._windowsIsEnding = true;
				}
			}
			else
			{
				this._windowsIsEnding = true;
			}
			base.WndProc(ref m);
		}

		private void ConfirmInitilised()
		{
			try
			{
				if (!this.Initialised)
				{
					this.Initialised = true;
					this._lateInitEvent.WaitOne(555);
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
		}

		public void unloadallandclose()
		{
			try
			{
				if (this.MySafe != null)
				{
					this.MySafe.UnloadCardStack();
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.MySafe != null)
				{
					this.MySafe = null;
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this._watcher != null)
				{
					this._watcher.StopWatching();
				}
			}
			catch (Exception ex5)
			{
				ProjectData.SetProjectError(ex5);
				Exception ex6 = ex5;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this._focus != null)
				{
					this._focus.StopWatching();
				}
			}
			catch (Exception ex7)
			{
				ProjectData.SetProjectError(ex7);
				Exception ex8 = ex7;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this._watcher != null)
				{
					this._watcher = null;
				}
			}
			catch (Exception ex9)
			{
				ProjectData.SetProjectError(ex9);
				Exception ex10 = ex9;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this._focus != null)
				{
					this._focus = null;
				}
			}
			catch (Exception ex11)
			{
				ProjectData.SetProjectError(ex11);
				Exception ex12 = ex11;
				ProjectData.ClearProjectError();
			}
			try
			{
				this.Timer1.Enabled = PlainHelper.StopSplash;
			}
			catch (Exception ex13)
			{
				ProjectData.SetProjectError(ex13);
				Exception ex14 = ex13;
				ProjectData.ClearProjectError();
			}
			try
			{
				this.Close();
			}
			catch (Exception ex15)
			{
				ProjectData.SetProjectError(ex15);
				Exception ex16 = ex15;
				ProjectData.ClearProjectError();
			}
		}

		private void SetDefaultDatafilePath()
		{
			if (this.DataFilePath == null)
			{
				this.DataFilePath = "";
			}
			if (!this.DataFilePath.Contains("\\"))
			{
				this.DataFilePath = "";
			}
			try
			{
				if (Operators.CompareString(this.DataFilePath.Trim(), "", false) == 0)
				{
					string text = Path.Combine(
						Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
						"MiteTia");
					if (!Directory.Exists(text))
					{
						Directory.CreateDirectory(text);
					}
					if (Directory.Exists(text))
					{
						if (!text.EndsWith("\\"))
						{
							text += "\\";
						}
						text += "WebSSOStore.json";
						this.DataFilePath = text;
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
		}

		private void WindowFocusWatcher_WindowFocused(string title, AutomationElement element, IntPtr currentHandle)
		{
			if (!title.Trim().ToLower().Contains("visual studio".ToLower())
				&& currentHandle != this.LastHandle)
			{
				this.LastHandle = currentHandle;
				Task.Run(delegate
				{
					if (this.MyData != null)
					{
						if (this.MyData.Count == 0)
						{
							try
							{
								this.SetDefaultDatafilePath();
								if (this.MySafe.LoadDataFromFile(this.DataFilePath))
								{
									this.WorkingData = this.MySafe.DataSafe;
									this.FillWorkingData();
								}
							}
							catch (Exception ex)
							{
								ProjectData.SetProjectError(ex);
								Exception ex2 = ex;
								ProjectData.ClearProjectError();
							}
						}
						if (this.MyData.Count > 0)
						{
							bool suppress = false;
							suppress = this.SkipElement(ref element);
							try
							{
								if (Operators.CompareString(title.Trim().ToLower(), "run".ToLower(), false) == 0)
								{
									suppress = true;
								}
							}
							catch (Exception ex3)
							{
								ProjectData.SetProjectError(ex3);
								Exception ex4 = ex3;
								ProjectData.ClearProjectError();
							}
							try
							{
								if (title.Trim().ToLower().Contains("visual studio".ToLower()))
								{
									suppress = true;
								}
							}
							catch (Exception ex5)
							{
								ProjectData.SetProjectError(ex5);
								Exception ex6 = ex5;
								ProjectData.ClearProjectError();
							}
							try
							{
								if (Operators.CompareString(title.Trim().ToLower(), base.Text.Trim().ToLower(), false) == 0)
								{
									suppress = true;
								}
							}
							catch (Exception ex7)
							{
								ProjectData.SetProjectError(ex7);
								Exception ex8 = ex7;
								ProjectData.ClearProjectError();
							}
							try
							{
								if (title == null)
								{
									suppress = true;
								}
								if (Operators.CompareString(title.Trim(), "", false) == 0)
								{
									suppress = true;
								}
							}
							catch (Exception ex9)
							{
								ProjectData.SetProjectError(ex9);
								Exception ex10 = ex9;
								ProjectData.ClearProjectError();
							}
							if (!suppress)
							{
								this.ProcessNewWindow(title, element, this.MyData);
							}
						}
					}
				});
			}
		}

		private void OnNewWindow(string title, AutomationElement element, IntPtr currentHandle)
		{
			if (!title.Trim().ToLower().Contains("visual studio".ToLower())
				&& currentHandle != this.LastHandle)
			{
				this.LastHandle = currentHandle;
				Task.Run(delegate
				{
					if (this.MyData != null)
					{
						if (this.MyData.Count == 0)
						{
							try
							{
								this.SetDefaultDatafilePath();
								if (this.MySafe.LoadDataFromFile(this.DataFilePath))
								{
									this.WorkingData = this.MySafe.DataSafe;
									this.FillWorkingData();
								}
							}
							catch (Exception ex)
							{
								ProjectData.SetProjectError(ex);
								Exception ex2 = ex;
								ProjectData.ClearProjectError();
							}
						}
						if (this.MyData.Count > 0)
						{
							bool suppress = false;
							suppress = this.SkipElement(ref element);
							try
							{
								if (Operators.CompareString(title.Trim().ToLower(), "run".ToLower(), false) == 0)
								{
									suppress = true;
								}
							}
							catch (Exception ex3)
							{
								ProjectData.SetProjectError(ex3);
								Exception ex4 = ex3;
								ProjectData.ClearProjectError();
							}
							try
							{
								if (title.Trim().ToLower().Contains("visual studio".ToLower()))
								{
									suppress = true;
								}
							}
							catch (Exception ex5)
							{
								ProjectData.SetProjectError(ex5);
								Exception ex6 = ex5;
								ProjectData.ClearProjectError();
							}
							try
							{
								if (Operators.CompareString(title.Trim().ToLower(), base.Text.Trim().ToLower(), false) == 0)
								{
									suppress = true;
								}
							}
							catch (Exception ex7)
							{
								ProjectData.SetProjectError(ex7);
								Exception ex8 = ex7;
								ProjectData.ClearProjectError();
							}
							try
							{
								if (title == null)
								{
									suppress = true;
								}
								if (Operators.CompareString(title.Trim(), "", false) == 0)
								{
									suppress = true;
								}
							}
							catch (Exception ex9)
							{
								ProjectData.SetProjectError(ex9);
								Exception ex10 = ex9;
								ProjectData.ClearProjectError();
							}
							if (!suppress)
							{
								this.ProcessNewWindow(title, element, this.MyData);
							}
						}
					}
				});
			}
		}

		private AutomationElement GetParentWindow(AutomationElement element)
		{
			TreeWalker walker = TreeWalker.ControlViewWalker;
			AutomationElement currentParent = element;
			int level = 0;
			AutomationElement result = null;
			while (currentParent != null)
			{
				try
				{
					if (level > 1)
					{
						AutomationElement.AutomationElementInformation info = currentParent.Current;
						if (info.ControlType.Equals(ControlType.Window))
						{
							result = currentParent;
							break;
						}
					}
					level = checked(level + 1);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					result = null;
					ProjectData.ClearProjectError();
					break;
				}
				try
				{
					currentParent = walker.GetParent(currentParent);
				}
				catch (Exception ex2)
				{
					ProjectData.SetProjectError(ex2);
					Exception ex3 = ex2;
					result = null;
					ProjectData.ClearProjectError();
					break;
				}
			}
			return result;
		}

		private string GetElementOwnerInfo(AutomationElement element)
		{
			string fullExePath = "";
			try
			{
				if (element != null)
				{
					if (element.Current.ProcessId > 0)
					{
						System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(element.Current.ProcessId);
						string text = p.ProcessName;
						string exePath = p.MainModule.FileName;
						if (exePath != null && exePath.Contains("\\") && File.Exists(exePath))
						{
							fullExePath = exePath;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			return fullExePath;
		}

		private void ProcessNewWindow(string title, AutomationElement element, List<WebSSOLib.VaultDomain> MData)
		{
			Monitor.Enter(this.LockProcess);
			try
			{
				if (MData != null && MData.Count > 0)
				{
					bool processed = false;
					int tr = 0;
					foreach (WebSSOLib.VaultDomain item in MData)
					{
						string MyFormSelector = item.LegacyFormSelector;
						if (MyFormSelector == null)
						{
							MyFormSelector = "";
						}
						if (MyFormSelector != null
							&& Operators.CompareString(MyFormSelector, "", false) != 0)
						{
							bool InDc = true;
							if (InDc && item.Accounts != null && item.Accounts.Count > 0)
							{
								bool cleanit = false;
								AutomationElement parentitem = null;
								string parenttitle = "";
								bool canhaveparent = false;
								try
								{
									parentitem = this.GetParentWindow(element);
									if (parentitem != null)
									{
										parenttitle = parentitem.Current.Name;
										if (parenttitle == null)
										{
											parenttitle = "";
										}
										if (Operators.CompareString(parenttitle, "", false) != 0)
										{
											canhaveparent = true;
										}
									}
									else
									{
										parentitem = null;
										parenttitle = "";
										canhaveparent = false;
									}
								}
								catch (Exception ex)
								{
									ProjectData.SetProjectError(ex);
									Exception ex2 = ex;
									parentitem = null;
									parenttitle = "";
									canhaveparent = false;
									ProjectData.ClearProjectError();
								}
								if (Operators.CompareString(parenttitle.Trim(), "", false) == 0)
								{
									parenttitle = title;
								}
								string dpart = item.DomainRule.ToLower().Trim();
								if (title.ToLower().Trim().Contains(dpart)
										| parenttitle.ToLower().Trim().Contains(dpart))
								{
									LoginProfile prof = null;
									try
									{
										prof = WindowsMonitorHelper.DeserializeProfile(ref MyFormSelector);
									}
									catch (Exception ex3)
									{
										ProjectData.SetProjectError(ex3);
										Exception ex4 = ex3;
										prof = null;
										ProjectData.ClearProjectError();
									}
									if (prof != null
										&& prof.WindowTitle != null
										&& Operators.CompareString(prof.WindowTitle, "", false) != 0)
									{
										try
										{
											string pString = "";
											pString = PlainHelper.get_RegistryRW_STR(
												"HKCU\\Software\\MiteTia\\LegacyProfile\\" + prof.WindowTitle, 
												true, 
												false);
											if (pString == null)
											{
												pString = "";
											}
											if (Operators.CompareString(pString, "", false) == 0)
											{
												pString = PlainHelper.get_RegistryRW_STR(
													"HKLM\\Software\\MiteTia\\LegacyProfile\\" + prof.WindowTitle, 
													true, 
													false);
											}
											if (pString != null
												&& Operators.CompareString(pString, "", false) != 0
												&& pString.Contains("{")
												& pString.Contains("}"))
											{
												LoginProfile RegLogin = null;
												try
												{
													RegLogin = WindowsMonitorHelper.DeserializeProfile(ref pString);
													if (RegLogin != null)
													{
														MyFormSelector = pString;
														prof = RegLogin;
													}
												}
												catch (Exception ex5)
												{
													ProjectData.SetProjectError(ex5);
													Exception ex6 = ex5;
													RegLogin = null;
													ProjectData.ClearProjectError();
												}
											}
										}
										catch (Exception ex7)
										{
											ProjectData.SetProjectError(ex7);
											Exception ex8 = ex7;
											ProjectData.ClearProjectError();
										}
										if (title.ToLower().Trim().Contains(prof.WindowTitle.ToLower().Trim())
											| parenttitle.ToLower().Trim().Contains(prof.WindowTitle.ToLower().Trim()))
										{
											AutomationElement userItem = null;
											AutomationElement passItem = null;
											AutomationElement clickItem = null;
											AutomationElement preclickItem = null;
											string sendusername_and_selectcheckboxifnoserial = "";
											string sendpassword = "";
											bool actforcMouse = true;
											try
											{
												if (prof.LoginButton != null)
												{
													if (prof.LoginButton.Path != null)
													{
														try
														{
															clickItem = WindowsMonitorHelper.FindAndValidateElement(
																element, 
																prof.LoginButton);
														}
														catch (Exception ex9)
														{
															ProjectData.SetProjectError(ex9);
															Exception ex10 = ex9;
															clickItem = null;
															ProjectData.ClearProjectError();
														}
														if (clickItem != null)
														{
															actforcMouse = false;
														}
														else if (canhaveparent)
														{
															try
															{
																clickItem = WindowsMonitorHelper.FindAndValidateElement(
																	parentitem, 
																	prof.LoginButton);
																if (clickItem != null)
																{
																	actforcMouse = false;
																}
															}
															catch (Exception ex11)
															{
																ProjectData.SetProjectError(ex11);
																Exception ex12 = ex11;
																clickItem = null;
																ProjectData.ClearProjectError();
															}
														}
													}
													else
													{
														actforcMouse = false;
													}
												}
												else
												{
													actforcMouse = false;
												}
											}
											catch (Exception ex13)
											{
												ProjectData.SetProjectError(ex13);
												Exception ex14 = ex13;
												ProjectData.ClearProjectError();
											}
											int hookatonlythisamount = 0;
											int ToAthis = item.Accounts.Count - 1;
											if (!actforcMouse)
											{
												if (item.Accounts.Count == 1)
												{
													if (item.Accounts[0].AssignedNFCCard != null
														&& Operators.CompareString(item.Accounts[0].AssignedNFCCard.Trim(), "", false) != 0)
													{
														try
														{
															if (this.MySafe != null && this.MySafe.ReaderCount() > 0)
															{
																this.ConfirmInitilised();
															}
														}
														catch (Exception ex15)
														{
															ProjectData.SetProjectError(ex15);
															Exception ex16 = ex15;
															ProjectData.ClearProjectError();
														}
														if (this.MySafe.HasSerial(item.Accounts[0].AssignedNFCCard.Trim()))
														{
															cleanit = false;
														}
														else
														{
															cleanit = true;
														}
													}
												}
												else
												{
													try
													{
														if (this.MySafe != null && this.MySafe.ReaderCount() > 0)
														{
															this.ConfirmInitilised();
														}
													}
													catch (Exception ex17)
													{
														ProjectData.SetProjectError(ex17);
														Exception ex18 = ex17;
														ProjectData.ClearProjectError();
													}
													if (this.MySafe.CardSerials != null
														&& this.MySafe.CardSerials.Count > 0)
													{
														cleanit = true;
														int loopTo = item.Accounts.Count - 1;
														for (int i = 0; i <= loopTo; i = checked(i + 1))
														{
															WebSSOLib.VaultAccount acca = item.Accounts[i];
															if (acca.AssignedNFCCard != null
																&& Operators.CompareString(acca.AssignedNFCCard, "", false) != 0
																&& this.MySafe.HasSerial(acca.AssignedNFCCard))
															{
																hookatonlythisamount = i;
																ToAthis = i;
																item.Accounts[i].IsDefault = true;
																cleanit = false;
																break;
															}
														}
													}
												}
												try
												{
													if (prof.PreClick != null & !cleanit)
													{
														try
														{
															preclickItem = WindowsMonitorHelper.FindAndValidateElement(
																element, 
																prof.PreClick);
														}
														catch (Exception ex19)
														{
															ProjectData.SetProjectError(ex19);
															Exception ex20 = ex19;
															preclickItem = null;
															ProjectData.ClearProjectError();
														}
														if (preclickItem != null)
														{
															processed = true;
															this.ButtonClick(ref preclickItem, ref element);
														}
														else if (canhaveparent)
														{
															try
															{
																preclickItem = WindowsMonitorHelper.FindAndValidateElement(
																	parentitem, 
																	prof.PreClick);
																if (preclickItem != null)
																{
																	processed = true;
																	this.ButtonClick(ref preclickItem, ref element);
																}
															}
															catch (Exception ex21)
															{
																ProjectData.SetProjectError(ex21);
																Exception ex22 = ex21;
																preclickItem = null;
																ProjectData.ClearProjectError();
															}
														}
													}
												}
												catch (Exception ex23)
												{
													ProjectData.SetProjectError(ex23);
													Exception ex24 = ex23;
													clickItem = null;
													ProjectData.ClearProjectError();
												}
												try
												{
													if (item.Accounts.Count == 1)
													{
														if (!cleanit)
														{
															sendusername_and_selectcheckboxifnoserial = item.Accounts[0].Username;
															sendpassword = item.Accounts[0].Password;
														}
													}
													else
													{
														_ = item.Accounts.Count;
														int lo = hookatonlythisamount;
														int hi = ToAthis;
														for (int j = lo; j <= hi; j = checked(j + 1))
														{
															WebSSOLib.VaultAccount acc = item.Accounts[j];
															if (acc.IsDefault)
															{
																if (acc.AssignedNFCCard != null
																	&& Operators.CompareString(acc.AssignedNFCCard.Trim(), "", false) != 0)
																{
																	if (this.MySafe.HasSerial(acc.AssignedNFCCard.Trim()))
																	{
																		cleanit = false;
																	}
																	else
																	{
																		cleanit = true;
																	}
																}
																if (!cleanit)
																{
																	sendusername_and_selectcheckboxifnoserial = acc.Username;
																	sendpassword = acc.Password;
																}
															}
														}
														if (Operators.CompareString(sendusername_and_selectcheckboxifnoserial.Trim(), "", false) == 0
																& !cleanit)
														{
															int thenonserialitem = -1;
															int loopTo2 = item.Accounts.Count - 1;
															for (int k = 0; k <= loopTo2; k = checked(k + 1))
															{
																if (item.Accounts[k].AssignedNFCCard == null)
																{
																	thenonserialitem = k;
																	break;
																}
																if (Operators.CompareString(
																	item.Accounts[k].AssignedNFCCard.Trim(), "", false) == 0)
																{
																	thenonserialitem = k;
																	break;
																}
															}
															if (thenonserialitem == -1)
															{
																cleanit = true;
															}
															else
															{
																sendusername_and_selectcheckboxifnoserial = 
																item.Accounts[thenonserialitem].Username;
																sendpassword = item.Accounts[thenonserialitem].Password;
																cleanit = false;
															}
														}
													}
												}
												catch (Exception ex25)
												{
													ProjectData.SetProjectError(ex25);
													Exception ex26 = ex25;
													ProjectData.ClearProjectError();
												}
												try
												{
													if (Operators.CompareString(sendusername_and_selectcheckboxifnoserial.Trim(), "", false) != 0
														& !cleanit && prof.UserField != null)
													{
														Thread.Sleep(100);
														try
														{
															userItem = WindowsMonitorHelper.FindAndValidateElement(
																element, 
																prof.UserField);
														}
														catch (Exception ex27)
														{
															ProjectData.SetProjectError(ex27);
															Exception ex28 = ex27;
															userItem = null;
															ProjectData.ClearProjectError();
														}
														if (userItem != null)
														{
															processed = true;
															this.SendText(ref userItem, ref element, 
																ref sendusername_and_selectcheckboxifnoserial, 
																prof.UserField.AutoEnter, prof.UserField.AutoTAB);
														}
														else if (canhaveparent)
														{
															try
															{
																userItem = WindowsMonitorHelper.FindAndValidateElement(
																	parentitem, 
																	prof.UserField);
															}
															catch (Exception ex29)
															{
																ProjectData.SetProjectError(ex29);
																Exception ex30 = ex29;
																userItem = null;
																ProjectData.ClearProjectError();
															}
															if (userItem != null)
															{
																processed = true;
																this.SendText(ref userItem, ref element, 
																	ref sendusername_and_selectcheckboxifnoserial, 
																	prof.UserField.AutoEnter, prof.UserField.AutoTAB);
															}
														}
													}
												}
												catch (Exception ex31)
												{
													ProjectData.SetProjectError(ex31);
													Exception ex32 = ex31;
													userItem = null;
													ProjectData.ClearProjectError();
												}
												try
												{
													if (Operators.CompareString(sendpassword.Trim(), "", false) != 0
														& !cleanit && prof.PassField != null)
													{
														Thread.Sleep(100);
														try
														{
															passItem = WindowsMonitorHelper.FindAndValidateElement(
																element, 
																prof.PassField);
															_ = passItem;
														}
														catch (Exception ex33)
														{
															ProjectData.SetProjectError(ex33);
															Exception ex34 = ex33;
															passItem = null;
															ProjectData.ClearProjectError();
														}
														if (passItem != null)
														{
															processed = true;
															this.SendText(ref passItem, ref element, ref sendpassword, 
																prof.PassField.AutoEnter, prof.PassField.AutoTAB);
														}
														else if (canhaveparent)
														{
															try
															{
																passItem = WindowsMonitorHelper.FindAndValidateElement(
																	parentitem, 
																	prof.PassField);
															}
															catch (Exception ex35)
															{
																ProjectData.SetProjectError(ex35);
																Exception ex36 = ex35;
																passItem = null;
																ProjectData.ClearProjectError();
															}
															if (passItem != null)
															{
																processed = true;
																this.SendText(ref passItem, ref element, ref sendpassword, 
																	prof.PassField.AutoEnter, prof.PassField.AutoTAB);
															}
														}
													}
												}
												catch (Exception ex37)
												{
													ProjectData.SetProjectError(ex37);
													Exception ex38 = ex37;
													passItem = null;
													ProjectData.ClearProjectError();
												}
												try
												{
													if (item.AllowAutoSubmit & !cleanit && prof.LoginButton != null)
													{
														Thread.Sleep(100);
														try
														{
															if (clickItem == null)
															{
																clickItem = WindowsMonitorHelper.FindAndValidateElement(
																	element, 
																	prof.LoginButton);
															}
														}
														catch (Exception ex39)
														{
															ProjectData.SetProjectError(ex39);
															Exception ex40 = ex39;
															clickItem = null;
															ProjectData.ClearProjectError();
														}
														if (clickItem != null)
														{
															processed = true;
															this.ButtonClick(ref clickItem, ref element);
														}
														else if (canhaveparent)
														{
															try
															{
																clickItem = WindowsMonitorHelper.FindAndValidateElement(
																	parentitem, 
																	prof.LoginButton);
																if (clickItem != null)
																{
																	processed = true;
																	this.ButtonClick(ref clickItem, ref element);
																}
															}
															catch (Exception ex41)
															{
																ProjectData.SetProjectError(ex41);
																Exception ex42 = ex41;
																clickItem = null;
																ProjectData.ClearProjectError();
															}
														}
													}
												}
												catch (Exception ex43)
												{
													ProjectData.SetProjectError(ex43);
													Exception ex44 = ex43;
													clickItem = null;
													ProjectData.ClearProjectError();
												}
											}
										}
									}
								}
							}
						}
						tr = checked(tr + 1);
						if (processed)
						{
							break;
						}
					}
				}
			}
			catch (Exception ex45)
			{
				ProjectData.SetProjectError(ex45);
				Exception ex46 = ex45;
				ProjectData.ClearProjectError();
			}
			finally
			{
				Monitor.Exit(this.LockProcess);
			}
		}

		private void ButtonClick(ref AutomationElement element, ref AutomationElement RootWindow, bool forceMouseClick = false)
		{
			if (element != null)
			{
				try
				{
					object pattern = null;
					if (element.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
					{
						if (!forceMouseClick)
						{
							InvokePattern button = (InvokePattern)pattern;
							try
							{
								element.SetFocus();
							}
							catch (Exception ex)
							{
								ProjectData.SetProjectError(ex);
								Exception ex2 = ex;
								ProjectData.ClearProjectError();
							}
							button.Invoke();
							Thread.Sleep(100);
						}
						else
						{
							try
							{
								if (RootWindow != null)
								{
									WindowsMonitorHelper.BringToForeground(RootWindow);
								}
							}
							catch (Exception ex15)
							{
								ProjectData.SetProjectError(ex15);
								Exception ex16 = ex15;
								ProjectData.ClearProjectError();
							}
							System.Windows.Point forcedpoint = element.GetClickablePoint();
							try
							{
								Cursor.Position = checked(new Point(
									(int)Math.Round(forcedpoint.X), 
									(int)Math.Round(forcedpoint.Y)));
								Thread.Sleep(100);
								WindowsMonitorHelper.mouse_event(2, 0, 0, 0, 0);
								WindowsMonitorHelper.mouse_event(4, 0, 0, 0, 0);
								Thread.Sleep(100);
							}
							catch (Exception ex17)
							{
								ProjectData.SetProjectError(ex17);
								Exception ex18 = ex17;
								ProjectData.ClearProjectError();
							}
						}
					}
					else
					{
						try
						{
							if (RootWindow != null)
							{
								WindowsMonitorHelper.BringToForeground(RootWindow);
							}
						}
						catch (Exception ex3)
						{
							ProjectData.SetProjectError(ex3);
							Exception ex4 = ex3;
							ProjectData.ClearProjectError();
						}
						System.Windows.Point clickablepoint = element.GetClickablePoint();
						try
						{
							Cursor.Position = checked(new Point(
								(int)Math.Round(clickablepoint.X), 
								(int)Math.Round(clickablepoint.Y)));
							Thread.Sleep(100);
							WindowsMonitorHelper.mouse_event(2, 0, 0, 0, 0);
							WindowsMonitorHelper.mouse_event(4, 0, 0, 0, 0);
							Thread.Sleep(100);
						}
						catch (Exception ex5)
						{
							ProjectData.SetProjectError(ex5);
							Exception ex6 = ex5;
							ProjectData.ClearProjectError();
						}
					}
				}
				catch (Exception ex7)
				{
					ProjectData.SetProjectError(ex7);
					Exception ex8 = ex7;
					try
					{
						try
						{
							if (RootWindow != null)
							{
								WindowsMonitorHelper.BringToForeground(RootWindow);
							}
						}
						catch (Exception ex9)
						{
							ProjectData.SetProjectError(ex9);
							Exception ex10 = ex9;
							ProjectData.ClearProjectError();
						}
						System.Windows.Point clickablepoint2 = element.GetClickablePoint();
						try
						{
							Cursor.Position = checked(new Point(
								(int)Math.Round(clickablepoint2.X), 
								(int)Math.Round(clickablepoint2.Y)));
							Thread.Sleep(100);
							WindowsMonitorHelper.mouse_event(2, 0, 0, 0, 0);
							WindowsMonitorHelper.mouse_event(4, 0, 0, 0, 0);
							Thread.Sleep(100);
						}
						catch (Exception ex11)
						{
							ProjectData.SetProjectError(ex11);
							Exception ex12 = ex11;
							ProjectData.ClearProjectError();
						}
					}
					catch (Exception ex13)
					{
						ProjectData.SetProjectError(ex13);
						Exception ex14 = ex13;
						ProjectData.ClearProjectError();
					}
					ProjectData.ClearProjectError();
				}
			}
		}

		private void SendText(
			ref AutomationElement element, 
			ref AutomationElement RootWindow, 
			ref string textToSend, 
			bool AutoPressEnter = false, 
			bool AutoPressTAB = false)
		{
			if (element != null)
			{
				try
				{
					ValuePattern patternElement = null;
					try
					{
						checked
						{
							if (element.TryGetCurrentPattern(ValuePattern.Pattern, out object objPatternElement))
							{
								patternElement = (ValuePattern)objPatternElement;
								if (!UiAutomationHelpers.TrySetValueAndAdvance(
									element,
									textToSend,
									AutoPressEnter,
									AutoPressTAB))
								{
									try
									{
										element.SetFocus();
									}
									catch (Exception ex)
									{
										ProjectData.SetProjectError(ex);
										Exception ex2 = ex;
										ProjectData.ClearProjectError();
									}
									Thread.Sleep(100);
									patternElement.SetValue(textToSend);
									Thread.Sleep(100);
									if (AutoPressEnter)
									{
										SendKeys.SendWait("{ENTER}");
										Thread.Sleep(100);
									}
									if (AutoPressTAB)
									{
										SendKeys.SendWait("{TAB}");
										Thread.Sleep(100);
									}
								}
							}
							else
							{
								try
								{
									if (RootWindow != null)
									{
										WindowsMonitorHelper.BringToForeground(RootWindow);
									}
								}
								catch (Exception ex3)
								{
									ProjectData.SetProjectError(ex3);
									Exception ex4 = ex3;
									ProjectData.ClearProjectError();
								}
								try
								{
									element.SetFocus();
								}
								catch (Exception ex5)
								{
									ProjectData.SetProjectError(ex5);
									Exception ex6 = ex5;
									ProjectData.ClearProjectError();
								}
								Thread.Sleep(100);
								SendKeys.SendWait("^a");
								Thread.Sleep(100);
								SendKeys.SendWait("{BACKSPACE}");
								Thread.Sleep(100);
								SendKeys.SendWait(textToSend);
								Thread.Sleep(100);
								if (AutoPressEnter)
								{
									SendKeys.SendWait("{ENTER}");
									Thread.Sleep(100);
								}
								if (AutoPressTAB)
								{
									SendKeys.SendWait("{TAB}");
									Thread.Sleep(100);
								}
							}
						}
					}
					catch (Exception ex7)
					{
						ProjectData.SetProjectError(ex7);
						Exception ex8 = ex7;
						try
						{
							try
							{
								if (RootWindow != null)
								{
									WindowsMonitorHelper.BringToForeground(RootWindow);
								}
							}
							catch (Exception ex9)
							{
								ProjectData.SetProjectError(ex9);
								Exception ex10 = ex9;
								ProjectData.ClearProjectError();
							}
							try
							{
								element.SetFocus();
							}
							catch (Exception ex11)
							{
								ProjectData.SetProjectError(ex11);
								Exception ex12 = ex11;
								ProjectData.ClearProjectError();
							}
							Thread.Sleep(100);
							SendKeys.SendWait("^a");
							Thread.Sleep(100);
							SendKeys.SendWait("{BACKSPACE}");
							Thread.Sleep(100);
							SendKeys.SendWait(textToSend);
							Thread.Sleep(100);
							if (AutoPressEnter)
							{
								SendKeys.SendWait("{ENTER}");
								Thread.Sleep(100);
							}
							if (AutoPressTAB)
							{
								SendKeys.SendWait("{TAB}");
								Thread.Sleep(100);
							}
						}
						catch (Exception ex13)
						{
							ProjectData.SetProjectError(ex13);
							Exception ex14 = ex13;
							ProjectData.ClearProjectError();
						}
						ProjectData.ClearProjectError();
					}
				}
				catch (Exception ex15)
				{
					ProjectData.SetProjectError(ex15);
					Exception ex16 = ex15;
					ProjectData.ClearProjectError();
				}
			}
		}

		private void FillWorkingData()
		{
			try
			{
				if (this.WorkingData != null && this.WorkingData.Count > 0)
				{
					List<WebSSOLib.VaultDomain> lstnew = new List<WebSSOLib.VaultDomain>();
					foreach (WebSSOLib.VaultDomain WorkingDa in this.WorkingData)
					{
						if (WorkingDa.LegacyFormSelector != null 
							&& Operators.CompareString(WorkingDa.LegacyFormSelector.Trim(), "", false) != 0
							&& WorkingDa.LegacyFormSelector.Contains("{"))
						{
							lstnew.Add(WorkingDa);
						}
					}
					this.MyData = lstnew;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
		}

		private bool SkipElement(ref AutomationElement element)
		{
			bool SkipThis = false;
			try
			{
				if (element != null)
				{
					string fullExePath = this.GetElementOwnerInfo(element);
					if (fullExePath != null && fullExePath.Contains("\\"))
					{
						FileInfo fi = new FileInfo(fullExePath);
						string lowerfile = fi.Name.ToLower();
						if (lowerfile != null && Operators.CompareString(lowerfile, "", false) != 0)
						{
							if (Operators.CompareString(lowerfile, "explorer.exe", false) == 0)
							{
								SkipThis = true;
							}
							if (Operators.CompareString(lowerfile, "devenv.exe", false) == 0)
							{
								SkipThis = true;
							}
							if (Operators.CompareString(lowerfile, "registry.exe", false) == 0)
							{
								SkipThis = true;
							}
							if (Operators.CompareString(lowerfile, "aloahapopup.exe", false) == 0)
							{
								SkipThis = true;
							}
							if (Operators.CompareString(lowerfile, "aloahacspproxy.exe", false) == 0)
							{
								SkipThis = true;
							}
						}
						if (!SkipThis)
						{
							try
							{
								SkipThis = element.Current.IsOffscreen;
							}
							catch (Exception ex)
							{
								ProjectData.SetProjectError(ex);
								Exception ex2 = ex;
								ProjectData.ClearProjectError();
							}
						}
					}
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				ProjectData.ClearProjectError();
			}
			return SkipThis;
		}

		private void CheckWindows()
		{
			Monitor.Enter(this.CheckWindowsLock);
			try
			{
				ControlType desktopwindows = ControlType.Window;
				PropertyCondition controlwindowcondition = new PropertyCondition(
					AutomationElement.ControlTypeProperty, 
					desktopwindows);
				AutomationElementCollection allWindows = AutomationElement.RootElement.FindAll(
					TreeScope.Children, 
					controlwindowcondition);
				try
				{
					if (this.MyData != null)
					{
						if (this.MyData.Count == 0)
						{
							try
							{
								this.SetDefaultDatafilePath();
								if (this.MySafe.LoadDataFromFile(this.DataFilePath))
								{
									this.WorkingData = this.MySafe.DataSafe;
									this.FillWorkingData();
								}
							}
							catch (Exception ex)
							{
								ProjectData.SetProjectError(ex);
								Exception ex2 = ex;
								ProjectData.ClearProjectError();
							}
						}
						if (this.MyData.Count > 0)
						{
							_ = allWindows.Count;
							foreach (AutomationElement deskitem in allWindows)
							{
								try
								{
									AutomationElement windowElement = deskitem;
									string title = windowElement.Current.Name;
									if (title != null
										&& Operators.CompareString(title.Trim(), "", false) != 0
										&& !title.Trim().ToLower().Contains("visual studio".ToLower()))
									{
										Task.Run(delegate
										{
											if (this.MyData != null && this.MyData.Count > 0)
											{
												bool suppress = false;
												suppress = this.SkipElement(ref windowElement);
												try
												{
													if (Operators.CompareString(title.Trim().ToLower(), "run", false) == 0)
													{
														suppress = true;
													}
												}
												catch (Exception ex9)
												{
													ProjectData.SetProjectError(ex9);
													Exception ex10 = ex9;
													ProjectData.ClearProjectError();
												}
												try
												{
													if (title.Trim().ToLower().Contains("visual studio".ToLower()))
													{
														suppress = true;
													}
												}
												catch (Exception ex11)
												{
													ProjectData.SetProjectError(ex11);
													Exception ex12 = ex11;
													ProjectData.ClearProjectError();
												}
												try
												{
													if (Operators.CompareString(title.Trim().ToLower(), base.Text.Trim().ToLower(), false) == 0)
													{
														suppress = true;
													}
												}
												catch (Exception ex13)
												{
													ProjectData.SetProjectError(ex13);
													Exception ex14 = ex13;
													ProjectData.ClearProjectError();
												}
												try
												{
													if (title == null)
													{
														suppress = true;
													}
													if (Operators.CompareString(title.Trim(), "", false) == 0)
													{
														suppress = true;
													}
												}
												catch (Exception ex15)
												{
													ProjectData.SetProjectError(ex15);
													Exception ex16 = ex15;
													ProjectData.ClearProjectError();
												}
												if (!suppress)
												{
													this.ProcessNewWindow(title, windowElement, this.MyData);
												}
											}
										});
									}
								}
								catch (Exception ex7)
								{
									ProjectData.SetProjectError(ex7);
									Exception ex8 = ex7;
									ProjectData.ClearProjectError();
								}
							}
						}
					}
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					Exception ex4 = ex3;
					ProjectData.ClearProjectError();
				}
			}
			catch (Exception ex5)
			{
				ProjectData.SetProjectError(ex5);
				Exception ex6 = ex5;
				ProjectData.ClearProjectError();
			}
			finally
			{
				Monitor.Exit(this.CheckWindowsLock);
			}
		}

		private void MySafe_CardRemoved(string CardSerial)
		{
		}

		private void MySafe_NewCardSerial(string CardSerial)
		{
			try
			{
				if (CardSerial == null)
				{
					CardSerial = "";
				}
				if (Operators.CompareString(CardSerial.Trim(), "", false) != 0)
				{
					this.CheckWindows();
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			try
			{
				this._lateInitEvent.Set();
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				ProjectData.ClearProjectError();
			}
		}

		private void WindowMonitor_Load(object sender, EventArgs e)
		{
			if (DortaLia.provider.SmartLoginIsLicensed())
			{
				try
				{
					this.SetDefaultDatafilePath();
					try
					{
						if (this.MySafe == null)
						{
							this.MySafe = new WebSSOLib.safe();
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex2 = ex;
						ProjectData.ClearProjectError();
					}
					if (this.MySafe.LoadDataFromFile(this.DataFilePath))
					{
						this.WorkingData = this.MySafe.DataSafe;
						this.FillWorkingData();
					}
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					Exception ex4 = ex3;
					ProjectData.ClearProjectError();
				}
				try
				{
					this.EnableJabForT2Med();
				}
				catch (Exception ex5)
				{
					ProjectData.SetProjectError(ex5);
					Exception ex6 = ex5;
					ProjectData.ClearProjectError();
				}
				try
				{
					this.EnableJABForCurrentUser();
				}
				catch (Exception ex7)
				{
					ProjectData.SetProjectError(ex7);
					Exception ex8 = ex7;
					ProjectData.ClearProjectError();
				}
				try
				{
					// The watchers are made here, where their UI Automation failures are caught.
					this._watcher = new WindowWatcher();
					this._watcher.StartWatching();
				}
				catch (Exception ex9)
				{
					ProjectData.SetProjectError(ex9);
					Exception ex10 = ex9;
					ProjectData.ClearProjectError();
				}
				try
				{
					this._focus = new WindowFocusWatcher();
					this._focus.StartWatching();
				}
				catch (Exception ex11)
				{
					ProjectData.SetProjectError(ex11);
					Exception ex12 = ex11;
					ProjectData.ClearProjectError();
				}
				try
				{
					this.Timer1.Interval = 30000;
					this.Timer1.Enabled = true;
				}
				catch (Exception ex13)
				{
					ProjectData.SetProjectError(ex13);
					Exception ex14 = ex13;
					ProjectData.ClearProjectError();
				}
			}
		}

		private void EnableJabForT2Med()
		{
			
			Microsoft.Win32.RegistryView[] registryViews = new Microsoft.Win32.RegistryView[]
			{
				Microsoft.Win32.RegistryView.Registry64,
				Microsoft.Win32.RegistryView.Registry32
			};
			checked
			{
				for (int i = 0; i < registryViews.Length; i++)
				{
					Microsoft.Win32.RegistryView view = registryViews[i];
					using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
					{
						using (Microsoft.Win32.RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\T2med\Client"))
						{
							if (key != null)
							{
								string installDir = Conversions.ToString(key.GetValue("InstallDir"));
								if (installDir != null)
								{
									try
									{
										if (Directory.Exists(installDir))
										{
											string libPath = Path.Combine(installDir, "jre\\lib");
											if (Directory.Exists(libPath))
											{
												string propFile = Path.Combine(libPath, "accessibility.properties");
												string requiredLine = "assistive_technologies=com.sun.java.accessibility.AccessBridge";
												if (!File.Exists(propFile))
												{
													try
													{
														File.WriteAllText(propFile, requiredLine);
													}
													catch (Exception ex)
													{
														ProjectData.SetProjectError(ex);
														Exception ex2 = ex;
														ProjectData.ClearProjectError();
													}
												}
												else
												{
													string content = "";
													try
													{
														content = File.ReadAllText(propFile);
														if (Operators.CompareString(content, "", false) != 0)
														{
															string[] lines = content
																.Replace("\r\n", "\r")
																.Replace("\n", "\r")
																.Replace("\r\r", "\r")
																.Replace("\r\r", "\r")
																.Split('\r');
															bool found = false;
															for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
															{
																string line = lines[lineIndex].Trim();
																if (!line.StartsWith("#") 
																	&& !line.Contains("#assistive_technologies")
																	&& line.Contains("assistive_technologies"))
																{
																	found = true;
																	break;
																}
															}
															if (!found)
															{
																string lineBreak = "\r\n";
																if (content.Contains("\r\n"))
																{
																	lineBreak = "\r\n";
																}
																else if (content.Contains("\r"))
																{
																	lineBreak = "\r\n";
																}
																else if (content.Contains("\n"))
																{
																	lineBreak = "\n";
																}
																else
																{
																	lineBreak = "\r\n";
																}
																content = content.Trim();
																content += lineBreak;
																content = content + requiredLine + lineBreak;
																try
																{
																	File.WriteAllText(propFile, content);
																}
																catch (Exception ex3)
																{
																	ProjectData.SetProjectError(ex3);
																	Exception ex4 = ex3;
																	ProjectData.ClearProjectError();
																}
															}
														}
													}
													catch (Exception ex5)
													{
														ProjectData.SetProjectError(ex5);
														Exception ex6 = ex5;
														ProjectData.ClearProjectError();
													}
												}
											}
										}
									}
									catch (Exception ex7)
									{
										ProjectData.SetProjectError(ex7);
										Exception ex8 = ex7;
										ProjectData.ClearProjectError();
									}
								}
							}
						}
					}
				}
			}
		}

		private void EnableJABForCurrentUser()
		{
			try
			{
				string userProfileDir = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
					".accessibility.properties");
				if (File.Exists(userProfileDir))
				{
					try
					{
						if (Operators.CompareString(File.ReadAllText(userProfileDir).Trim(), "", false) == 0)
						{
							try
							{
								string requiredLine = "assistive_technologies=com.sun.java.accessibility.AccessBridge";
								File.WriteAllText(userProfileDir, requiredLine);
							}
							catch (Exception ex)
							{
								ProjectData.SetProjectError(ex);
								Exception ex2 = ex;
								ProjectData.ClearProjectError();
							}
						}
					}
					catch (Exception ex3)
					{
						ProjectData.SetProjectError(ex3);
						Exception ex4 = ex3;
						ProjectData.ClearProjectError();
					}
				}
				else
				{
					try
					{
						string requiredLine2 = "assistive_technologies=com.sun.java.accessibility.AccessBridge";
						File.WriteAllText(userProfileDir, requiredLine2);
					}
					catch (Exception ex5)
					{
						ProjectData.SetProjectError(ex5);
						Exception ex6 = ex5;
						ProjectData.ClearProjectError();
					}
				}
			}
			catch (Exception ex7)
			{
				ProjectData.SetProjectError(ex7);
				Exception ex8 = ex7;
				ProjectData.ClearProjectError();
			}
			try
			{
				this.EnableJABSystemWide();
			}
			catch (Exception ex9)
			{
				ProjectData.SetProjectError(ex9);
				Exception ex10 = ex9;
				ProjectData.ClearProjectError();
			}
		}

		private void EnableJABSystemWide()
		{
			
			Microsoft.Win32.RegistryView[] registryViews = new Microsoft.Win32.RegistryView[]
			{
				Microsoft.Win32.RegistryView.Registry64,
				Microsoft.Win32.RegistryView.Registry32
			};
			string runtimePath = @"SOFTWARE\JavaSoft\Java Runtime Environment";
			bool foundRuntime = false;
			Microsoft.Win32.RegistryView[] respecialRegistryViews = registryViews;
			checked
			{
				for (int registryViewOffset = 0; registryViewOffset < respecialRegistryViews.Length; registryViewOffset++)
				{
					Microsoft.Win32.RegistryView view = respecialRegistryViews[registryViewOffset];
					try
					{
						using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
						{
							using (Microsoft.Win32.RegistryKey key = hklm.OpenSubKey(runtimePath))
							{
								if (key != null)
								{
									string[] versions = key.GetSubKeyNames();
									for (int i = 0; i < versions.Length; i++)
									{
										string ver = versions[i];
										using (Microsoft.Win32.RegistryKey verKey = key.OpenSubKey(ver))
										{
											string javaHome = Conversions.ToString(verKey.GetValue("JavaHome"));
											if (!string.IsNullOrEmpty(javaHome))
											{
												foundRuntime = true;
												this.PatchJavaLibFolder(javaHome);
											}
										}
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex2 = ex;
						ProjectData.ClearProjectError();
					}
				}
			}
		}

		private void PatchJavaLibFolder(string javaHome)
		{
			try
			{
				string libPath = Path.Combine(javaHome, "lib");
				if (Directory.Exists(libPath))
				{
					string propFile = Path.Combine(libPath, "accessibility.properties");
					string requiredLine = "assistive_technologies=com.sun.java.accessibility.AccessBridge";
					if (!File.Exists(propFile))
					{
						try
						{

							File.WriteAllText(propFile, requiredLine);
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
							Exception ex2 = ex;
							ProjectData.ClearProjectError();
						}
					}
					else
					{
						String content = "";
						try
						{

							content = File.ReadAllText(propFile);
							if (Operators.CompareString(content, "", false) != 0)
							{
								string[] lines = content
		.Replace("\r\n", "\r")
		.Replace("\n", "\r")
		.Replace("\r\r", "\r")
		.Replace("\r\r", "\r")
		.Split(new char[]
		{
									'\r'
		});
								bool found = false;
								checked
								{
									for (int i = 0; i < lines.Length; i++)
									{
										string line = lines[i].Trim();
										if (!line.StartsWith("#") 
											&& !line.Contains("#assistive_technologies")
											&& line.Contains("assistive_technologies"))
										{
											found = true;
											break;
										}
									}
								}
								if (!found)
								{
									string lineBreak = "\r\n";
									if (content.Contains("\r\n"))
									{
										lineBreak = "\r\n";
									}
									else if (content.Contains("\r"))
									{
										lineBreak = "\r\n";
									}
									else if (content.Contains("\n"))
									{
										lineBreak = "\n";
									}
									else
									{
										lineBreak = "\r\n";
									}
									content = content.Trim();
									content += lineBreak;
									content = content + requiredLine + lineBreak;
									try
									{

										File.WriteAllText(propFile, content);
									}
									catch (Exception ex3)
									{
										ProjectData.SetProjectError(ex3);
										Exception ex4 = ex3;
										ProjectData.ClearProjectError();
									}
								}
							}
						}
						catch (Exception ex5)
						{
							ProjectData.SetProjectError(ex5);
							Exception ex6 = ex5;
							ProjectData.ClearProjectError();
						}
					}
				}
			}
			catch (Exception ex7)
			{
				ProjectData.SetProjectError(ex7);
				Exception ex8 = ex7;
				ProjectData.ClearProjectError();
			}
		}

		private void WindowMonitor_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				if (this.Timer1.Enabled)
				{
					this.Timer1.Enabled = false;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.MySafe != null)
				{
					this.MySafe.UnloadCardStack();
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.MySafe != null)
				{
					this.MySafe = null;
				}
			}
			catch (Exception ex5)
			{
				ProjectData.SetProjectError(ex5);
				Exception ex6 = ex5;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this._watcher != null)
				{
					this._watcher.StopWatching();
					this._watcher = null;
				}
			}
			catch (Exception ex7)
			{
				ProjectData.SetProjectError(ex7);
				Exception ex8 = ex7;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this._focus != null)
				{
					this._focus.StopWatching();
					this._focus = null;
				}
			}
			catch (Exception ex9)
			{
				ProjectData.SetProjectError(ex9);
				Exception ex10 = ex9;
				ProjectData.ClearProjectError();
			}
		}

		private void Timer1_Tick(object sender, EventArgs e)
		{
			this.Timer1.Enabled = false;
			Monitor.Enter(this.LockProcess);
			try
			{
				try
				{
					if (this.MySafe != null)
					{
						this.MySafe.UnloadCardStack();
					}
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					Exception ex2 = ex;
					ProjectData.ClearProjectError();
				}
				try
				{
					if (this.MySafe != null)
					{
						this.MySafe = null;
					}
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					Exception ex4 = ex3;
					ProjectData.ClearProjectError();
				}
				try
				{
					this.Initialised = false;
					this._lateInitEvent.Reset();
				}
				catch (Exception ex5)
				{
					ProjectData.SetProjectError(ex5);
					Exception ex6 = ex5;
					ProjectData.ClearProjectError();
				}
				try
				{
					if (this.MySafe == null)
					{
						this.MySafe = new WebSSOLib.safe();
					}
				}
				catch (Exception ex7)
				{
					ProjectData.SetProjectError(ex7);
					Exception ex8 = ex7;
					ProjectData.ClearProjectError();
				}
				this.SetDefaultDatafilePath();
				if (this.MySafe.LoadDataFromFile(this.DataFilePath))
				{
					this.WorkingData = this.MySafe.DataSafe;
					this.FillWorkingData();
				}
			}
			catch (Exception ex9)
			{
				ProjectData.SetProjectError(ex9);
				Exception ex10 = ex9;
				ProjectData.ClearProjectError();
			}
			finally
			{
				Monitor.Exit(this.LockProcess);
			}
			this.Timer1.Enabled = true;
		}

		private void WindowMonitor_FormClosing(object sender, FormClosingEventArgs e)
		{
			try
			{
				if (this.Timer1.Enabled)
				{
					this.Timer1.Enabled = false;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.MySafe != null)
				{
					this.MySafe.UnloadCardStack();
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.MySafe != null)
				{
					this.MySafe = null;
				}
			}
			catch (Exception ex5)
			{
				ProjectData.SetProjectError(ex5);
				Exception ex6 = ex5;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this._watcher != null)
				{
					this._watcher.StopWatching();
					this._watcher = null;
				}
			}
			catch (Exception ex7)
			{
				ProjectData.SetProjectError(ex7);
				Exception ex8 = ex7;
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this._focus != null)
				{
					this._focus.StopWatching();
					this._focus = null;
				}
			}
			catch (Exception ex9)
			{
				ProjectData.SetProjectError(ex9);
				Exception ex10 = ex9;
				ProjectData.ClearProjectError();
			}
		}
	}
}
