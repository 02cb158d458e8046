/*
 * Starts a program that is delivered as a downloaded assembly. Start shows a progress form and
 * runs the work on a background worker. The worker reads the version of the cached DLL, posts an
 * update request (up to three tries) and parses the reply into UpdateInfo. It then shows any
 * server message, stops if the server says exit, and takes the assembly either from a fresh
 * download (cached on disk) or from the cache. Finally it loads the assembly in memory and passes
 * the reply XML to its IStart entry point. Worker progress reports only toggle the progress form's
 * visibility around dialogs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using Obromex.Wrapper;

namespace Obromex.PicasaUploader
{
	/// <summary>
	/// The parsed reply of the update service; Description and Url are filled only when CanUpdate
	/// is true and stay null otherwise.
	/// </summary>
	internal class UpdateInfo
	{
		private AppVersion latestVersion;
		private bool canUpdate;
		private bool needUpdate;
		private string message;
		private bool exit;
		private String description;
		private String url;

		public bool CanUpdate { get { return canUpdate; } }
		public bool NeedUpdate { get { return needUpdate; } }
		public String Message { get { return message; } }
		public bool Exit { get { return exit; } }
		public String Description { get { return description; } }
		public String Url { get { return url; } }
		public AppVersion LatestVersion { get { return latestVersion; } }

		public UpdateInfo(AppVersion latestVersion, bool canUpdate, bool needUpdate, String message, bool exit, String description, String url)
		{
			this.latestVersion = latestVersion;
			this.canUpdate = canUpdate;
			this.needUpdate = needUpdate;
			this.message = message;
			this.exit = exit;
			this.description = description;
			this.url = url;
		}

		/// <summary>
		/// A null document (download failed) gives null. Any other failure, such as a missing
		/// required node whose SelectSingleNode result is null, becomes an ApplicationException,
		/// which Start handles the same way. Flags are true only when their trimmed text is exactly
		/// "1".
		/// </summary>
		public static UpdateInfo ParseXml(XmlDocument xml)
		{
			try
			{
				if (xml == null) return null;

				AppVersion latestVersion = new AppVersion(xml.SelectSingleNode("/response/latestVersion").InnerText);
				bool canUpdate = xml.SelectSingleNode("/response/canUpdate").InnerText.Trim() == "1";
				bool needUpdate = xml.SelectSingleNode("/response/needUpdate").InnerText.Trim() == "1";
				string message = String.Empty;
				// The message node is optional: when it is missing, the message stays empty
				// instead of failing the parse.
				try
				{
					message = xml.SelectSingleNode("/response/message").InnerText;
				}
				catch { }
				bool exit = xml.SelectSingleNode("/response/exit").InnerText.Trim() == "1";
				string description = null;
				string url = null;
				if (canUpdate)
				{
					description = xml.SelectSingleNode("/response/updateInfo/description").InnerText;
					url = xml.SelectSingleNode("/response/updateInfo/url").InnerText;
				}

				return new UpdateInfo(latestVersion, canUpdate, needUpdate, message, exit, description, url);
			}
			catch (Exception e)
			{
				throw new ApplicationException("Check version XML parse error.", e);
			}
		}
	}

	internal class Bootstrap
	{
		private const string APP_DIR_NAME = "MivoLin";
		private const string UPDATE_URL = "http://updates.example/liveAPI/";
		private const string MAIN_DLL_FILENAME = "MivoLin.dll";
		private const string APP_ID = "MivoLin";
		private const string WINDOWS_TITLE = "Obromex.net";
		/// <summary>
		/// Retry policy for the update request: three attempts, with a 333 ms sleep after each
		/// failure, so a full failure costs about one second before Start reports a connection
		/// error.
		/// </summary>
		private const int DOWNLOAD_COUNT = 3;
		private const int FAIL_DOWNLOAD_DELAY = 333;

		private String appDir;
		private ProgressForm progressForm;

		/// <summary>
		/// Blocks the caller until the worker is done, pumping window messages so the progress form
		/// keeps painting.
		/// </summary>
		public void Start()
		{
			progressForm = new ProgressForm();
			progressForm.Show();

			System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
			bw.DoWork += delegate
			{
				// This is read before any download so the request reports the installed version;
				// null, meaning no readable cache, is sent as 0.0.0.0.
				AppVersion currentVersion = GetVersionInCache();
				XmlDocument xml = RepeatedlyDownloadXml(currentVersion);

				UpdateInfo info = null;
				try
				{
					info = UpdateInfo.ParseXml(xml);
				}
				catch (ApplicationException) { }

				// chyba stahovani nebo zpracovani xml
				if (info == null)
				{
					// ReportProgress(0, false) hides the progress form before a dialog and true
					// shows it again; the ProgressChanged handler casts the user state to bool, so
					// every call must pass a bool.
					bw.ReportProgress(0, false);
					MessageBox.Show(
						"Chyba připojení k serveru obromex.net. Zkontrolujte připojení k internetu. Program bude ukončen.",
						WINDOWS_TITLE,
						MessageBoxButtons.OK,
						MessageBoxIcon.Hand
					);
					return;
				}

				// spusteni hlasky ze serveru
				if (!String.IsNullOrEmpty(info.Message))
				{
					bw.ReportProgress(0, false);
					MessageBox.Show(info.Message.Trim(), WINDOWS_TITLE);
					bw.ReportProgress(0, true);
				}

				// trvale ukonceni programu serverem
				if (info.Exit)
				{
					return;
				}

				byte[] assemblyData;

				// je mozna aktualizace
				if (info != null && info.CanUpdate)
				{
					assemblyData = DownloadAssembly(info.Url);
					if (assemblyData != null)
					{
						// podarilo se stahnout novou verzi
						bool savedToCache = TrySaveAssembly(assemblyData);

						// je platna zprava o aktualizaci
						if (currentVersion != null && !String.IsNullOrEmpty(info.Description))
						{
							if (savedToCache)
							{
								using (NewsForm form = new NewsForm(info.Description.Trim()))
								{
									bw.ReportProgress(0, false);
									form.ShowDialog();
									bw.ReportProgress(0, true);
								}
							}
						}
					}
					else
					{
						// nepodarilo se stahnout novou verzi
						if (!info.NeedUpdate)
						{
							assemblyData = LoadAssemblyFromCache();
						}
					}
				}
				else
				{
					// neni mozne aktualizovat
					assemblyData = LoadAssemblyFromCache();
				}

				// spusteni instance programu
				try
				{
					if (assemblyData != null)
					{
						bw.ReportProgress(0, false);
						ExecuteAssembly(assemblyData, xml);
					}
					else
					{
						bw.ReportProgress(0, false);
						MessageBox.Show("Chyba aktualizace programu.", WINDOWS_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
				}
				catch (Exception e)
				{
					bw.ReportProgress(0, false);
					File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "obromex-plugin-log.txt"), e.ToString());
					MessageBox.Show("Chyba spuštění programu.", WINDOWS_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			};

			bw.RunWorkerCompleted += delegate
			{
				progressForm.Close();
				progressForm.Dispose();
				progressForm = null;
			};

			bw.ProgressChanged += delegate(object sender, System.ComponentModel.ProgressChangedEventArgs e)
			{
				progressForm.Visible = (bool)e.UserState;
			};

			bw.WorkerReportsProgress = true;
			bw.RunWorkerAsync();
			// Polls every 50 ms instead of waiting, so that DoEvents can process the posted
			// progress and completion events.
			while (bw.IsBusy)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(50);
			}
			bw.Dispose();
		}

		/// <summary>
		/// Builds a request document with the getUpdateInfo command, client id and current version,
		/// posts it as the form field "data" and parses the reply. The UPDATE_URL environment
		/// variable, when set, replaces the built-in address. Any network or XML failure returns
		/// null so the caller can retry.
		/// </summary>
		private XmlDocument DownloadXml(AppVersion currentVersion)
		{
			if (currentVersion == null) currentVersion = new AppVersion(0, 0, 0, 0);

			try
			{
				using (WebClient client = new WebClient())
				{
					System.Collections.Specialized.NameValueCollection map = new System.Collections.Specialized.NameValueCollection();
					MemoryStream ms = new MemoryStream();
					XmlWriterSettings xmlSettings = new XmlWriterSettings();
					// Passing false leaves out the byte order mark, so it does not end up at the
					// front of the posted string.
					xmlSettings.Encoding = new UTF8Encoding(false);
					xmlSettings.ConformanceLevel = ConformanceLevel.Document;
					xmlSettings.Indent = true;
					XmlWriter xml = XmlWriter.Create(ms, xmlSettings);
					xml.WriteStartDocument();
					xml.WriteStartElement("request");
					xml.WriteElementString("command", "getUpdateInfo");
					xml.WriteStartElement("parameters");
					xml.WriteElementString("clientID", APP_ID);
					xml.WriteElementString("currentVersion", currentVersion.ToString());
					xml.WriteElementString("lang", "");
					xml.WriteEndElement();
					xml.WriteEndElement();
					xml.WriteEndDocument();
					xml.Flush();
					xml.Close();
					map.Add("data", Encoding.UTF8.GetString(ms.ToArray()));
					string response = Encoding.UTF8.GetString(client.UploadValues(Environment.GetEnvironmentVariable("UPDATE_URL") ?? UPDATE_URL, map));

					XmlDocument doc = new XmlDocument();
					doc.LoadXml(response);
					return doc;
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the first document that parses, or null after DOWNLOAD_COUNT failures.
		/// </summary>
		private XmlDocument RepeatedlyDownloadXml(AppVersion currentVersion)
		{
			for (int i = 0; i < DOWNLOAD_COUNT; i++)
			{
				XmlDocument xml = DownloadXml(currentVersion);
				if (xml != null) return xml;
				System.Threading.Thread.Sleep(FAIL_DOWNLOAD_DELAY);
			}
			return null;
		}

		private string GetCacheDllFileName()
		{
			return Path.Combine(AppDataDir, MAIN_DLL_FILENAME);
		}

		/// <summary>
		/// Reads the version from the cached DLL's assembly metadata without loading it for
		/// execution; a missing or unreadable file gives null.
		/// </summary>
		private AppVersion GetVersionInCache()
		{
			try
			{
				if (!File.Exists(GetCacheDllFileName())) return null;
				Version ver = AssemblyName.GetAssemblyName(GetCacheDllFileName()).Version;
				return new AppVersion(ver.Major, ver.Minor, ver.Build, ver.Revision);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Built once per instance from the per-user local application data folder; the directory
		/// itself is created only by TrySaveAssembly.
		/// </summary>
		private string AppDataDir
		{
			get
			{
				if (appDir == null)
				{
					appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APP_DIR_NAME);
				}
				return appDir;
			}
		}

		private byte[] DownloadAssembly(string url)
		{
			try
			{
				using (WebClient client = new WebClient())
				{
					return client.DownloadData(url);
				}
			}
			catch
			{
				return null;
			}
		}

		private byte[] LoadAssemblyFromCache()
		{
			try
			{
				if (File.Exists(GetCacheDllFileName()))
				{
					return File.ReadAllBytes(GetCacheDllFileName());
				}
				return null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Removes the old file, creates the folder if needed, then writes the bytes; any I/O error
		/// returns false instead of throwing.
		/// </summary>
		private bool TrySaveAssembly(byte[] data)
		{
			try
			{
				if (File.Exists(GetCacheDllFileName()))
				{
					File.Delete(GetCacheDllFileName());
				}
				Directory.CreateDirectory(Path.GetDirectoryName(GetCacheDllFileName()));
				File.WriteAllBytes(GetCacheDllFileName(), data);
				return true;
			}
			catch
			{
				return false;
			}
		}

		private void TryDeleteAssemblyFromCache()
		{
			try
			{
				if (File.Exists(GetCacheDllFileName()))
				{
					File.Delete(GetCacheDllFileName());
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns the first type, in GetTypes order, that is assignable to IStart, or null when
		/// none is.
		/// </summary>
		private Type FindStartClass(Assembly assembly)
		{
			Type searchType = typeof(IStart);
			foreach (Type t in assembly.GetTypes())
			{
				if (searchType.IsAssignableFrom(t))
				{
					return t;
				}
			}
			return null;
		}

		private void ExecuteAssembly(byte[] data, XmlDocument xml)
		{
			try
			{
				// The assembly is loaded from the byte array in memory and its start type is
				// created with its parameterless constructor.
				Assembly assembly = Assembly.Load(data);
				Type startType = FindStartClass(assembly);
				IStart startPoint = (IStart)Activator.CreateInstance(startType);
				startPoint.Start(xml);
			}
			catch (Exception)
			{
				// pokud je soubor znicen, je treba ho smazat, pokud ne, nikdy nebude nahrazen
				TryDeleteAssemblyFromCache();
				// A bare throw keeps the original stack trace for the log that Start writes.
				throw;
			}
		}
	}
}
