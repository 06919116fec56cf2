/*
 * Drives license activation, login, deactivation and periodic "pulse" checks against a
 * registration server, keeping the loaded license (an FKVFile) and the registration fields in one
 * shared singleton. A public entry method records which event is running in currentEvent and
 * starts a BackgroundWorker; the worker loads license files as needed and calls DoRegistration,
 * which builds a form post from currentEvent, polls the server while it answers PENDING, then
 * validates, writes or deletes the local license file. Validation, packing, unpacking and deletion
 * of license files are all done by running an external helper program and reading its exit code
 * and standard output. Errors from the worker reach RunWorkerCompleted, which reports them to the
 * main window, except in pulse mode, where most outcomes are recorded in pulseResult and written
 * to an output file instead.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using System.Diagnostics;
using Serilog;
using System.ComponentModel;
using System.Threading;

namespace QuaviNo {
	/// <summary>
	/// Only one instance exists, reached through Instance, so all callers share currentEvent,
	/// currentFkv, the registration fields and the single background worker.
	/// </summary>
	internal class WebActivation {
		// This class is a singleton
		private static WebActivation instance = null;
		/// <summary>
		/// Lock object that makes the lazy creation in Instance happen once even when several
		/// threads ask at the same moment.
		/// </summary>
		private static readonly object padlock = new object();
		/// <summary>
		/// One HttpClient shared by every request for the life of the process; PostWebRequest uses
		/// it synchronously from the worker thread.
		/// </summary>
		private static readonly HttpClient client = new HttpClient();
		/// <summary>
		/// Which operation the worker is running; set by the entry methods just before
		/// RunWorkerAsync and read by DoWork, GetPostString, PostWebRequest and RunWorkerCompleted,
		/// so it must not change while the worker is busy.
		/// </summary>
		private enum CurrentEvent { ACTIVATION, ACTIVATE_LOGIN, DEACTIVATE, PULSECHECK }
		private CurrentEvent currentEvent;
		/// <summary>
		/// Outcome of a pulse check, written into the pulse output file by CreateOutputFile. The
		/// first four count as contact with the server and reset offlineUses in Pulse; the last
		/// three increase it.
		/// </summary>
		public enum PulseResult { 
			SUCCESS, 
			SUCCESS_UPDATE, 
			NO_REG, 
			NO_REG_UPDATE, 
			CONNECTION_ERROR, 
			PULSE_FAILED, 
			PULSE_TIMEOUT
		}

		/// <summary>
		/// Starts true; Pulse sets it false and the worker sets it true when a pulse check returns
		/// normally. Pulse polls it from another thread to decide whether the check timed out.
		/// </summary>
		public bool pulseFinished = true;
		/// <summary>
		/// HTML fragment built from server notifications during a successful pulse, produced by
		/// GetNotifications.
		/// </summary>
		public String pulseMessage = "";

		// current registration values
		public String regKey;
		public String regName;
		public String regCompany;
		public String platformTag;
		public String altPlatformTag;
		public String platformVersion;
		public String softwareId;
		public String softwareTag;
		public String altSoftwareTag;
		public String softwareVersion;
		public String purchaseId;
		public String regEmail;
		public String regPassword;
		public String regComputerName;
		public String bundleTag;
		public String bundleVersion;

		/// <summary>
		/// Element names used when reading legacy license files and building validation input for
		/// the helper.
		/// </summary>
		private readonly String KEY_TAG = "key";
		private readonly String NAME_TAG = "name";
		private readonly String COMPANY_TAG = "company";
		private readonly String PLATFORM_ID_TAG = "platform_id";
		private readonly String PLATFORM_VER_TAG = "platform_version";
		private readonly String SOFTWARE_ID_TAG = "software_id";
		private readonly String SOFTWARE_VER_TAG = "software_version";
		private readonly String MAC_ADDRESS_TAG = "mac_address";
		private readonly String ADDON_KEY_TAG = "addon_key";
		private readonly String ADDONS_TAG = "addons";
		/// <summary>
		/// The purchase id is read from the element named by this tag, not from an element named
		/// after the purchase id.
		/// </summary>
		private readonly String PURCHASE_ID_TAG = "notification";
		private readonly String ACTIVATE_TAG = "activate";
		private readonly String MESSAGE_TAG = "msg";
		private readonly String MESSAGE_TAG2 = "message";

		/// <summary>
		/// Values of the activate element in server replies; any other non-empty value is treated
		/// as a rejected registration.
		/// </summary>
		private readonly String STATUS_PENDING = "PENDING";
		private readonly String STATUS_SUCCESS = "SUCCESS";

		/// <summary>
		/// Extension of license files in the registration directory, used both to find them and to
		/// name newly written ones.
		/// </summary>
		private readonly String REG_FILE_EXT = "fkv";

		/// <summary>
		/// Upper bound on PENDING retries in DoRegistration; with one second between posts this
		/// caps polling at roughly one minute.
		/// </summary>
		private readonly int MAX_PENDING_RESPONSES = 60;

		// fkv info
		private FKVFile currentFkv;

		// pulse info
		public int offlineUses;
		/// <summary>
		/// Bare file name, placed in the temp directory, that CreateOutputFile writes the pulse
		/// result to.
		/// </summary>
		public String pulseFileName;
		public PulseResult pulseResult;

		// legacy file for activation
		public String legacyFkvPath;

		// window pointers
		private MainWindow mWindow;
		private BackgroundWorker mRegWorker;
		private FailedWindow failedWindow;

		/// <summary>
		/// Result of the last worker run: 1 while running or if it was cancelled, 2 after an
		/// exception, 0 after success.
		/// </summary>
		public int mExitCode;

		/// <summary>
		/// Wires the worker handlers once; purchaseId starts at "0", the value the worker reads as
		/// "no license loaded".
		/// </summary>
		private WebActivation() {
			// class constructor
			mExitCode = 1;
			mRegWorker = new BackgroundWorker();
			mRegWorker.WorkerReportsProgress = false;
			mRegWorker.WorkerSupportsCancellation = true;
			mRegWorker.DoWork += mRegWorker_DoWork;
			mRegWorker.RunWorkerCompleted += mRegWorker_RunWorkerCompleted;
			purchaseId = "0";
			pulseFileName = "";
		}

		/// <summary>
		/// Lazily creates the single instance under padlock.
		/// </summary>
		public static WebActivation Instance {
			get {
				// thread safe singleton
				lock (padlock) {
					// lazy
					if (instance == null)
						instance = new WebActivation();
					return instance;
				}
			}
		}

		/// <summary>
		/// The main window must be passed in before any activation or deactivation finishes,
		/// because RunWorkerCompleted calls into it without a null check.
		/// </summary>
		internal void PassWindow(MainWindow pWindow) {
			mWindow = pWindow;
		}

		/// <summary>
		/// Loads license files only on the first call that finds none; returns whether a license is
		/// now loaded. The user getters below dereference currentFkv, so they need this to have
		/// returned true.
		/// </summary>
		public bool GatherInfo() {
			if (currentFkv == null) {
				LoadFKVFiles();
			}
			return (currentFkv != null);
		}

		public string GetUserName() {
			return currentFkv.name;
		}

		public string GetUserCompany() {
			return currentFkv.company;
		}

		public string GetUserPaymentID() {
			return currentFkv.paymentId;
		}

		/// <summary>
		/// Maps the license's software tag to display text by comparing against fixed tags; the
		/// tags are distinct, so at most one assignment applies, and an unknown tag leaves "Not
		/// Registered.".
		/// </summary>
		public string GetUserLicenseType() {
			string soft = currentFkv.softwareTag;
			string licType = "Not Registered.";
			if (soft.Equals("FC_AE_PLUGIN_WIN_PRO", StringComparison.Ordinal)) licType = "Adobe Premiere Pro Individual License";
			if (soft.Equals("FC_AE_PLUGIN_OSX_PRO", StringComparison.Ordinal)) licType = "Adobe Premiere Pro Individual License";
			if (soft.Equals("FC_BUNDLE", StringComparison.Ordinal)) licType = "Bundle License";
			if (soft.Equals("FC_OFX_WIN", StringComparison.Ordinal)) licType = "Davinci Resolve Individual License";
			if (soft.Equals("FC_OFX_MAC", StringComparison.Ordinal)) licType = "Davinci Resolve Individual License";
			if (soft.Equals("FC_MC_MAC", StringComparison.Ordinal)) licType = "Avid Media Composer Individual License";
			if (soft.Equals("FC_MC_WIN", StringComparison.Ordinal)) licType = "Avid Media Composer Individual License";
			if (soft.Equals("FC_STAND_ALONE_PRO", StringComparison.Ordinal)) licType = "Stand Alone License";
			if (soft.Equals("CINEMATCH_PP", StringComparison.Ordinal)) licType = "Adobe Premiere Pro Individual License";
			if (soft.Equals("CM_OFX_PLUGIN", StringComparison.Ordinal)) licType = "Davinci Resolve Individual License";
			if (soft.Equals("CM_BUNDLE", StringComparison.Ordinal)) licType = "Bundle License";
			if (soft.Equals("HALATION_PP", StringComparison.Ordinal)) licType = "Adobe Premiere Pro Individual License";
			if (soft.Equals("HALATION_OFX", StringComparison.Ordinal)) licType = "Davinci Resolve Individual License";
			if (soft.Equals("HALATION_BUNDLE", StringComparison.Ordinal)) licType = "Halation Bundle License";
			if (soft.Equals("HAZY_PP", StringComparison.Ordinal)) licType = "Adobe Premiere Pro Individual License";
			if (soft.Equals("HAZY_OFX", StringComparison.Ordinal)) licType = "Davinci Resolve Individual License";
			if (soft.Equals("HAZY_BUNDLE", StringComparison.Ordinal)) licType = "Hazy Bundle License";
			if (soft.Equals("GRAIN_PP", StringComparison.Ordinal)) licType = "Adobe Premiere Pro Individual License";
			if (soft.Equals("GRAIN_OFX", StringComparison.Ordinal)) licType = "Davinci Resolve Individual License";
			if (soft.Equals("GRAIN_BUNDLE", StringComparison.Ordinal)) licType = "Grain Bundle License";
			return licType;
		}

		/// <summary>
		/// Add-ons are stored separated by "|"; for example "A|B" becomes "A, B". A license without
		/// add-ons shows "None".
		/// </summary>
		public string GetUserAddons() {
			return (currentFkv.addons != null) ? currentFkv.addons.Replace("|", ", ") : "None";
		}

		/// <summary>
		/// Each of these three entry methods does nothing while a worker run is in progress, so a
		/// second click cannot change currentEvent mid-run.
		/// </summary>
		internal void LoginRegister() {
			if (mRegWorker.IsBusy) { return; }
			currentEvent = CurrentEvent.ACTIVATE_LOGIN;
			mExitCode = 1;
			mRegWorker.RunWorkerAsync();
		}

		internal void FkvRegister() {
			if (mRegWorker.IsBusy) { return; }
			currentEvent = CurrentEvent.ACTIVATION;
			mExitCode = 1;
			mRegWorker.RunWorkerAsync();
		}

		internal void Deregister() {
			if (mRegWorker.IsBusy) { return; }
			currentEvent = CurrentEvent.DEACTIVATE;
			mExitCode = 1;
			mRegWorker.RunWorkerAsync();
		}

		// pulse registration
		internal void Pulse() {
			// Unlike the other entry methods, Pulse blocks its calling thread until the check
			// ends, then records the result and the offline counter.
			if (mRegWorker.IsBusy) { return; }

			Log.Logger.Information("Pulse Mode");
			// The stored offline count is loaded first because GetPostString sends it to the
			// server during the pulse.
			offlineUses = Properties.Settings.Default.offline_use;
			pulseFinished = false;

			currentEvent = CurrentEvent.PULSECHECK;
			mExitCode = 1;
			mRegWorker.RunWorkerAsync();

			// Polls once a second: waitTimer counts 1 to 30 over the first 30 sleeps, and the 31st
			// sleep breaks out, so the wait is at most about 31 seconds. If the worker throws,
			// pulseFinished stays false and the full wait runs.
			int waitTimer = 0;
			int maxWait = 30;
			while (!pulseFinished) {
				Thread.Sleep(1000);
				if (waitTimer < maxWait) waitTimer++;
				else { break; }
			}

			// A worker still running past the wait is reported as a timeout; its later result is
			// not seen by this call.
			if (!pulseFinished) {
				Log.Logger.Information("Pulse timed out");
				pulseResult = PulseResult.PULSE_TIMEOUT;
			}

			Log.Logger.Information("Pulse finished");
			// Example: a stored count of 2 followed by a connection error becomes 3, while any
			// server answer, even "not registered", resets it to 0.
			switch (pulseResult) {
				case PulseResult.SUCCESS:
				case PulseResult.SUCCESS_UPDATE:
				case PulseResult.NO_REG:
				case PulseResult.NO_REG_UPDATE:
					offlineUses = 0;
					break;
				case PulseResult.CONNECTION_ERROR:
				case PulseResult.PULSE_FAILED:
				case PulseResult.PULSE_TIMEOUT:
					offlineUses++;
					break;
				default:
					break;
			}
			// CreateOutputFile can lower offlineUses again, so the count is saved only after it
			// runs.
			CreateOutputFile();

			Properties.Settings.Default.offline_use = offlineUses;
			Properties.Settings.Default.Save();
		}

		/// <summary>
		/// Runs on the worker thread; any exception thrown here is handed to RunWorkerCompleted as
		/// e.Error rather than reaching the caller.
		/// </summary>
		private void mRegWorker_DoWork(object sender, DoWorkEventArgs e) {
			switch (currentEvent) {
				case CurrentEvent.ACTIVATE_LOGIN:
					DoRegistration(e);
					break;
				case CurrentEvent.ACTIVATION:
					// A file-based activation first reads and checks the legacy license file at
					// legacyFkvPath, which fills the registration fields that GetPostString sends.
					LoadLegacyFkvFile();
					DoRegistration(e);
					break;
				case CurrentEvent.DEACTIVATE:
					LoadFKVFiles();
					// LoadFKVFiles leaves purchaseId at "0" when no license file was found, so
					// deactivation stops here with an error.
					if ( purchaseId.Equals("0", StringComparison.Ordinal) ) {
						throw new Exception("Failed to read license file: No such file!");
					}
					DoRegistration(e);
					break;
				case CurrentEvent.PULSECHECK:
					LoadFKVFiles();
					// Without a local license there is nothing to check, so the pulse ends without
					// contacting the server.
					if ( purchaseId.Equals("0", StringComparison.Ordinal) ) {
						// product is not activated
						pulseResult = PulseResult.NO_REG;
						pulseFinished = true;
						break;
					}
					DoRegistration(e);
					// Reached only when DoRegistration returns; if it throws, the flag stays false
					// and Pulse reports a timeout.
					pulseFinished = true;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Maps the worker's outcome to mExitCode and to main-window callbacks; pulse runs have no
		/// cases here, since Pulse reads pulseResult directly.
		/// </summary>
		private void mRegWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (e.Error != null) {
				mExitCode = 2;
				// Any failure dialog left over from an earlier run is closed first so only one is
				// ever shown.
				if (failedWindow != null) {
					failedWindow.Close();
					failedWindow = null;
				}
				switch (currentEvent) {
					case CurrentEvent.ACTIVATION:
					case CurrentEvent.ACTIVATE_LOGIN:
						mWindow.ActivationFailed();
						failedWindow = new FailedWindow();
						// Places the dialog a fifth of the way down the main window and centered
						// across it; for example Top 100, Height 500, Left 50, Width 800 and a
						// 400-wide dialog give Top 200 and Left 250.
						failedWindow.Top = mWindow.Top + (mWindow.Height / 5);
						failedWindow.Left = mWindow.Left + ((mWindow.Width / 2) - (failedWindow.Width / 2));
						failedWindow.ActivateMode();
						failedWindow.setMessage(e.Error.Message);
						// ShowDialog blocks until the user closes the dialog.
						failedWindow.ShowDialog();
						break;
					case CurrentEvent.DEACTIVATE:
						mWindow.DeactivationFailed();
						failedWindow = new FailedWindow();
						failedWindow.Top = mWindow.Top + (mWindow.Height / 5);
						failedWindow.Left = mWindow.Left + ((mWindow.Width / 2) - (failedWindow.Width / 2));
						failedWindow.DeactivateMode();
						failedWindow.setMessage(e.Error.Message);
						failedWindow.ShowDialog();
						break;
					default:
						break;
				}
			} else if (!e.Cancelled) {
				// A cancelled run matches neither branch, so mExitCode stays 1 and no window is
				// notified.
				mExitCode = 0;
				if (failedWindow != null) {
					failedWindow.Close();
					failedWindow = null;
				}
				switch (currentEvent) {
					case CurrentEvent.ACTIVATION:
						mWindow.FkvActivationSuccess();
						break;
					case CurrentEvent.ACTIVATE_LOGIN:
						mWindow.ActivationSuccess();
						break;
					case CurrentEvent.DEACTIVATE:
						mWindow.DeactivationSuccess();
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Unpacks the file chosen for activation with the helper and checks its fields and key;
		/// both steps rethrow with a prefix saying which step failed, and that text ends up in the
		/// failure dialog.
		/// </summary>
		internal void LoadLegacyFkvFile() {
			String licFile;
			try {
				licFile = UnzipRegKey(legacyFkvPath);
			} catch (Exception ex) {
				Log.Logger.Error("Failed to unpack license file!\n" + ex.Message);
				throw new Exception("Failed to unpack license file!\n" + ex.Message);
			}

			try {
				CheckLegacyFkvFile(licFile);
			} catch (Exception ex) {
				Log.Logger.Error("Failed during check of license file!\n" + ex.Message);
				throw new Exception("Failed during check of license file!\n" + ex.Message);
			}
		}

		/// <summary>
		/// Finds the license file for this product in the shared registration directory, unpacks,
		/// parses and key-checks it, and sets currentFkv and purchaseId from it.
		/// </summary>
		private void LoadFKVFiles() {
			Log.Logger.Information("Load FKV files");
			SharedData share = SharedData.Instance;
			// Cleared first, so if no file is found or a step throws, the instance is left with no
			// license loaded.
			currentFkv = null;
			string fileData = null;
			string openFile = null;
			string regDir = share.RegDir;
			if (Directory.Exists(regDir)) {
				IEnumerable<string> regFiles = Directory.EnumerateFiles(regDir, "*." + REG_FILE_EXT);
				foreach (string path in regFiles) {
					// A file ending in the bundle tag wins even when a product file was already
					// read, because this branch does not check fileData; the product and alternate
					// tags are used only while nothing has been loaded. Suffixes match
					// case-insensitively.
					if (path.EndsWith(bundleTag + ".fkv", StringComparison.CurrentCultureIgnoreCase)) {
						fileData = UnzipRegKey(path);
						openFile = path;
					}
					else if ((fileData == null) && path.EndsWith(softwareTag + ".fkv", StringComparison.CurrentCultureIgnoreCase)) {
						fileData = UnzipRegKey(path);
						openFile = path;
					}
					else if ((fileData == null) && path.EndsWith(altSoftwareTag + ".fkv", StringComparison.CurrentCultureIgnoreCase)) {
						fileData = UnzipRegKey(path);
						openFile = path;
					}
				}
			}
			// The parsed license is kept whether or not its key check passes; only an exception
			// from ValidateFkv stops it being stored.
			if (fileData != null) {
				FKVFile temFkv = FKVFile.InitWithFileContents(fileData);
				ValidateFkv(temFkv);
				temFkv.SetFilePath(openFile);
				currentFkv = temFkv;
			}
			// purchaseId mirrors the loaded license's payment id, or "0" when none is loaded,
			// which DoWork uses as its "not activated" test.
			if (currentFkv != null) {
				purchaseId = currentFkv.paymentId;
			}
			else {
				purchaseId = "0";
			}
		}
		/// <summary>
		/// Posts the current event to the server and acts on the reply. For activation, login and
		/// deactivation every failure is thrown; for pulse checks most failures set pulseResult and
		/// return instead, though an ERROR reply, or an error while polling a PENDING reply, still
		/// throws.
		/// </summary>
		internal void DoRegistration(DoWorkEventArgs pEventArgs) {
			Log.Logger.Information("Do Registration");
			// serialize current fkv into xml
			// POST xml to server and wait for server to respond
			HttpStatusCode pageResponse;
			String serverResponse = null;
			try {
				// PostWebRequest throws for a non-success HTTP status, so that case is handled
				// here as a connection failure.
				pageResponse = PostWebRequest(ref serverResponse);
			} catch (Exception ex) {
				Log.Logger.Error("Could not connect to registration server. " + ex.Message);
				if (currentEvent != CurrentEvent.PULSECHECK) {
					throw new Exception("Could not connect to registration server.");
				} else {
					pulseResult = PulseResult.CONNECTION_ERROR;
					return;
				}
			}

			// A transport failure comes back as BadRequest; any status other than 200, including
			// other 2xx codes, is treated as a server error.
			if (pageResponse != HttpStatusCode.OK) {
				Log.Logger.Error("Server responded with an error!\n" + pageResponse.ToString());
				if (currentEvent != CurrentEvent.PULSECHECK) {
					throw new Exception("Server responded with an error!\n" + pageResponse.ToString());
				} else {
					pulseResult = PulseResult.CONNECTION_ERROR;
					return;
				}
			}

			// The activate element carries PENDING, SUCCESS or a failure value; a reply without it
			// is checked for an ERROR response element whose application element holds the message
			// to show.
			String response = GetXmlElementContents(ACTIVATE_TAG, serverResponse);
			if (response == null) {
				String apiCheck = GetXmlElementContents("response", serverResponse);
				if (apiCheck != null && apiCheck.Equals("ERROR", StringComparison.Ordinal)) {
					// error with community api
					String errorMessage = GetXmlElementContents("application", serverResponse);
					Log.Logger.Error(errorMessage);
					throw new Exception(errorMessage);
				}
				Log.Logger.Error("Server response was invalid!\n" + serverResponse);
				throw new Exception("Server response was invalid!\n" + serverResponse);
			}

			// The post-increment lets the loop body run while the count is 0 through 59, so at
			// most 60 extra posts one second apart. Errors in this loop are thrown even during a
			// pulse.
			int nonCancelCount = 0;
			// this while loop will have to be restructured if we support legacy task authorizations
			while (response == STATUS_PENDING && nonCancelCount++ < MAX_PENDING_RESPONSES) {
				Thread.Sleep(1000); // milliseconds
				try {
					pageResponse = PostWebRequest(ref serverResponse);
				} catch (Exception ex) {
					Log.Logger.Error("Registration server connection error!\n" + ex.Message);
					throw new Exception("Registration server connection error!\n" + ex.Message);
				}
				if (pageResponse != HttpStatusCode.OK) {
					Log.Logger.Error("Server responded with an error!\n" + pageResponse.ToString());
					throw new Exception("Server responded with an error!\n" + pageResponse.ToString());
				}
				// Each repeat replaces serverResponse, so the checks below read the last reply
				// received.
				response = GetXmlElementContents(ACTIVATE_TAG, serverResponse);
				if (response == null) {
					if (currentEvent != CurrentEvent.PULSECHECK) {
						Log.Logger.Error("Server response was invalid!\n" + serverResponse);
						throw new Exception("Server response was invalid!\n" + serverResponse);
					} else {
						pulseResult = PulseResult.PULSE_FAILED;
						return;
					}
				}
			}

			// Still PENDING after every retry means the server never finished processing the
			// request.
			if (response == STATUS_PENDING) { // registration timed out!
				if (currentEvent != CurrentEvent.PULSECHECK) {
					Log.Logger.Error("Registration server timed out!");
					throw new Exception("Registration server timed out!");
				} else {
					pulseResult = PulseResult.PULSE_FAILED;
				}
			} else if (response == STATUS_SUCCESS) { // registration accepted!
				Log.Logger.Information("Web response success: " + response);
				// A SUCCESS reply must also carry a non-empty msg element, otherwise it is treated
				// as invalid.
				String status = GetXmlElementContents(MESSAGE_TAG, serverResponse);
				if (status == null) {
					if (currentEvent != CurrentEvent.PULSECHECK) {
						Log.Logger.Error("Server response was invalid!\n" + serverResponse);
						throw new Exception("Server response was invalid!\n" + serverResponse);
					} else {
						pulseResult = PulseResult.PULSE_FAILED;
					}
				} else {
					switch (currentEvent) {
						case CurrentEvent.ACTIVATION:
							// The reply must contain a key; the new license replaces currentFkv
							// only if its key check passes, and WriteRegFile below serializes
							// whatever currentFkv holds at that point.
							FKVFile responseFkv = FKVFile.InitWithResponse(serverResponse);
							if (responseFkv.key == null) {
								Log.Logger.Error("Server response was invalid!\n" + serverResponse);
								throw new Exception("Server response was invalid!\n" + serverResponse);
							}
							try {
								ValidateFkv(responseFkv);
								if (responseFkv.isValidated) {
									currentFkv = responseFkv;
								}
							} catch (Exception ex) {
								Log.Logger.Error("Failed to validate license key!\n" + ex.Message);
								throw new Exception("Failed to validate license key!\n" + ex.Message);
							}
							break;
						case CurrentEvent.ACTIVATE_LOGIN:
							FKVFile userFkv = FKVFile.InitWithResponse(serverResponse);
							ValidateFkv(userFkv);
							if (userFkv.isValidated) {
								currentFkv = userFkv;
							}
							break;
						// Deactivation removes the local license file for the loaded license's
						// software tag and skips the write below.
						case CurrentEvent.DEACTIVATE:
							// when deactivating bundle license, delete the bundle license file.
							DeleteRegFile();
							return; //we don't need to do anything else
						case CurrentEvent.PULSECHECK:
							// A validated reply identical to the loaded license is just a success;
							// a different one replaces the license on disk. If the key check
							// fails, pulseResult is not changed here.
							FKVFile pulseFkv = FKVFile.InitWithResponse(serverResponse);
							ValidateFkv(pulseFkv);
							if (pulseFkv.isValidated) {
								if (pulseFkv.Equals(currentFkv)) {
									pulseResult = PulseResult.SUCCESS;
								} else {
									currentFkv = pulseFkv;
									try {
										WriteRegFile();
										pulseResult = PulseResult.SUCCESS;
									} catch (Exception ex) {
										Log.Logger.Error("Failed to save license file during pulse:\n" + ex.Message);
										pulseResult = PulseResult.PULSE_FAILED;
									}
								}
							}

							// Any notifications in the reply are turned into HTML for
							// pulseMessage.
							string xmlnotices = GetXmlElementContents("notifications", serverResponse);
							string notices = GetNotifications(xmlnotices);
							pulseMessage = notices;

							return; // pulse checks don't need to write to a file.

						default:
							return;
					}
					// Reached only by activation and login, which store the new license on disk.
					try {
						WriteRegFile();
					} catch (Exception ex) {
						Log.Logger.Error("Failed to save license file:\n" + ex.Message);
						throw new Exception("Failed to save license file:\n" + ex.Message);
					}
				}
			} else { // registration failed! e.g. bad key, that sort of thing
				// Any other activate value is a rejection; during a pulse that means the license
				// is no longer registered, so the local license file is deleted.
				String status = GetXmlElementContents(MESSAGE_TAG, serverResponse);
				if (currentEvent != CurrentEvent.PULSECHECK) {
					Log.Logger.Error("Registration Failed!\n" + status);
					throw new Exception("Registration Failed!\n" + status);
				} else {
					pulseResult = PulseResult.NO_REG;
					DeleteRegFile();
				}
			}
		}

		/// <summary>
		/// Serializes currentFkv to a temp text file, clears any old license file at the target
		/// path, then has the helper pack the text into the target path.
		/// </summary>
		private void WriteRegFile() {
			Log.Logger.Information("Writing license file");
			SharedData share = SharedData.Instance;
			String serial = currentFkv.ToString();
			// The timestamp down to ten-thousandths of a second gives each temp file its own name.
			String tempWrite = Path.GetTempPath() + "RegKey_" + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".txt";
			StreamWriter sw = new StreamWriter(tempWrite);
			sw.Write(serial);
			sw.Close();

			String regDir = share.RegDir;
			// The target is named after the license's own software tag, which can differ from the
			// product's tag when a bundle license is stored.
			String regPath = Path.Combine(regDir, currentFkv.softwareTag + "." + REG_FILE_EXT);
			int exitCode;

			// Directory creation is checked twice: once for a thrown exception and once by testing
			// that the directory now exists.
			if ( !Directory.Exists(regDir) ) {
				try {
					Directory.CreateDirectory(regDir);
				} catch (Exception ex) {
					Log.Logger.Error("Failed to create license file directory: " + ex.Message);
					throw new Exception("Failed to create license file directory: " + ex.Message);
				}
				// Reaching here means CreateDirectory returned without throwing yet the directory
				// is still absent.
				if ( !Directory.Exists(regDir) ) {
					// we didn't create the directory
					Log.Logger.Error("Failed to create license file directory!");
					throw new Exception("Failed to create license file directory!");
				}
			} else { // reg directory exists!
				if ( File.Exists(regPath) ) { // but an old license file exists! get rid of it
					try {
						File.Delete(regPath);
						Log.Logger.Information("Non-admin deleted license file");
					} catch (Exception ex) {
						Log.Logger.Error("Failed to remove reg file non-admin: " + ex.Message);
					}

				}
				// When a plain delete leaves the file in place, for example for lack of
				// permission, the helper is run elevated to remove it.
				if ( File.Exists(regPath) ) { // reg file failed to delete! Try as admin
					Log.Logger.Error("Failed to non-admin delete license file!");
					try {
						AdminDelete(Path.GetFileName(regPath));
						if ( !File.Exists(regPath) ) {
							Log.Logger.Information("Admin deleted license file");
						}
					} catch(Exception ex) {
						Log.Logger.Error("Failed to remove reg file admin: " + ex.Message);
						throw new Exception(ex.Message);
					}
				}

				// The helper must not pack over an existing file, so a file that survives both
				// attempts aborts the write.
				if ( File.Exists(regPath) ) { // still exists? give up
					Log.Logger.Error("Failed to move license file");
					throw new Exception("Failed to move license file");
				}
			}

			// Success is judged by whether the target file exists afterwards, not by the exit
			// code; the code is only put into the error text and stays 0 if the helper could not
			// be started.
			exitCode = 0;
			try {
				exitCode = ExecRegCmd("--zip \"" + regPath + "\" \"" + tempWrite + "\"", out _);
			} catch (Exception ex) {
				Log.Logger.Error("Failed to move license file: " + ex.Message);
			}

			if ( !File.Exists(regPath) ) {
				Log.Logger.Error("Failed to pack license file: " + exitCode.ToString());
				throw new Exception("Failed to pack license file: " + exitCode.ToString());
			}
		}

		/// <summary>
		/// Removes the license file named after currentFkv's software tag, trying a plain delete
		/// and then the elevated helper; a missing directory or file is not an error.
		/// </summary>
		private void DeleteRegFile() {
			Log.Logger.Information("Deleting license file");
			SharedData share = SharedData.Instance;

			String regDir = share.RegDir;
			if ( Directory.Exists(regDir) ) {
				String regPath = Path.Combine(regDir, currentFkv.softwareTag + "." + REG_FILE_EXT);
				if ( File.Exists(regPath) ) {
					try {
						File.Delete(regPath);
						Log.Logger.Information("Non-admin deleted license file");
					} catch (Exception ex) {
						Log.Logger.Error("Failed to remove reg file non-admin: " + ex.Message);
					}
				}
				if ( File.Exists(regPath) ) { // reg file failed to delete! Try as admin
					Log.Logger.Error("Failed to non-admin delete license file!");
					try {
						AdminDelete(Path.GetFileName(regPath));
						if ( !File.Exists(regPath) ) {
							Log.Logger.Information("Admin deleted license file");
						}
					} catch(Exception ex) {
						Log.Logger.Error("Failed to remove reg file admin: " + ex.Message);
						throw new Exception(ex.Message);
					}
				}

				if ( File.Exists(regPath) ) { // still exists? give up
					Log.Logger.Error("Failed to move license file");
					throw new Exception("Failed to move license file");
				}
			}
		}


		/// <summary>
		/// Checks the fields of an unpacked legacy license against its key and this product, and on
		/// success copies them into the registration fields used by GetPostString for the
		/// activation post.
		/// </summary>
		private void CheckLegacyFkvFile(String pRegContent) {
			String fileName = GetXmlElementContents(NAME_TAG, pRegContent);
			String fileCompany = GetXmlElementContents(COMPANY_TAG, pRegContent);
			String filePlatformId = GetXmlElementContents(PLATFORM_ID_TAG, pRegContent);
			String filePlatformVersion = GetXmlElementContents(PLATFORM_VER_TAG, pRegContent);
			String fileSoftwareId = GetXmlElementContents(SOFTWARE_ID_TAG, pRegContent);
			String fileSoftwareVersion = GetXmlElementContents(SOFTWARE_VER_TAG, pRegContent);
			String filePurchaseId = GetXmlElementContents(PURCHASE_ID_TAG, pRegContent);
			String fileKey = GetXmlElementContents(KEY_TAG, pRegContent);

			// All eight elements must be present and non-empty, since GetXmlElementContents
			// returns null for an empty element.
			if ((fileName == null) || (fileCompany == null)
				|| (filePlatformId == null) || (filePlatformVersion == null)
				|| (fileSoftwareId == null) || (fileSoftwareVersion == null)
				|| (filePurchaseId == null) || (fileKey == null)) {
				Log.Logger.Error("License file has corrupt fields!");
				throw new Exception("License file has corrupt fields!");
			}

			bool checkResult = true;
			try {
				checkResult = CheckRegistrationKey(fileKey, fileName, fileCompany,
					filePlatformId, filePlatformVersion, fileSoftwareId, fileSoftwareVersion,
					filePurchaseId);
			} catch (Exception ex) {
				Log.Logger.Error("License file is invalid!\n" + ex.Message);
				throw new Exception("License file is invalid!\n" + ex.Message);
			}

			if (!checkResult) {
				Log.Logger.Error("License file is not valid! Key check failed.");
				throw new Exception("License file is not valid! Key check failed.");
			}

			// Bundle licenses switch platform, software tag and minimum version to the bundle
			// values; licenses whose ids mark them as for the other desktop platform switch to the
			// alternate tags. This changes the shared tag fields before the product match below.
			if (fileSoftwareId.Contains("BUNDLE", StringComparison.Ordinal)) {
				platformTag = bundleTag;
				softwareTag = bundleTag;
				softwareVersion = bundleVersion;
			} else if (filePlatformId.Contains("MAC_OS", StringComparison.Ordinal)
				|| fileSoftwareId.Contains("_OSX", StringComparison.Ordinal)
				|| fileSoftwareId.Contains("_MAC", StringComparison.Ordinal)) {
				// if this is an unknown mac os then use the mac os tags as fallback
				platformTag = altPlatformTag;
				softwareTag = altSoftwareTag;
			}

			// The license's software id must equal the chosen tag exactly, including case.
			if (!fileSoftwareId.Equals(softwareTag, StringComparison.Ordinal)) {
				Log.Logger.Error($"Software product does not match the license file.\n" +
						$"Product id is {softwareTag}\nLicense file product id is {fileSoftwareId}");
				throw new Exception($"Software product does not match the license file.\n" +
						$"Product id is {softwareTag}\nLicense file product id is {fileSoftwareId}");
			}

			// Version needs at least major and minor parts and throws on a bare number, so "5"
			// becomes "5.0" before parsing.
			if (!softwareVersion.Contains('.', StringComparison.Ordinal))
				softwareVersion += ".0";
			if (!fileSoftwareVersion.Contains('.', StringComparison.Ordinal))
				fileSoftwareVersion += ".0";

			// Example: a product needing 5.0 and a license for 4.2 gives 4.2 < 5.0, so the license
			// is rejected; a license for 5.1 passes.
			Version minVersion = new Version(softwareVersion);
			Version fileVersion = new Version(fileSoftwareVersion);
			if (fileVersion < minVersion) {
				Log.Logger.Error($"Incorrect license version!\nSoftware requires a license version of {minVersion} and up. License file is for version {fileVersion}");
				throw new Exception($"Incorrect license version!\nSoftware requires a license version of {minVersion} and up." +
						$" License file is for version {fileVersion}");
			}


			// file is good; write to us!
			platformVersion = filePlatformVersion;
			// From here softwareVersion holds the license's version rather than the product's
			// minimum.
			softwareVersion = fileSoftwareVersion;
			regName = fileName;
			regCompany = fileCompany;
			purchaseId = filePurchaseId;
			regKey = fileKey;
		} // end function CheckLegacyFkvFile

		/// <summary>
		/// Returns the text between the first opening tag and the next closing tag, matched
		/// exactly; attributes and nesting are not handled. Example: "&lt;msg&gt;OK&lt;/msg&gt;"
		/// with "msg" gives "OK". A missing tag or an empty element gives null.
		/// </summary>
		internal static String GetXmlElementContents(String pElemName, String xml) {
			String elemStartTag = "<" + pElemName + ">";
			String elemEndTag = "</" + pElemName + ">";
			int startIndex = xml.IndexOf(elemStartTag, StringComparison.Ordinal);
			if (startIndex < 0) {
				return null;
			}
			int endIndex = xml.IndexOf(elemEndTag, startIndex, StringComparison.Ordinal);
			if (endIndex < 0) {
				return null;
			}
			int elemStart = startIndex + elemStartTag.Length;
			int elemLen = endIndex - elemStart;
			if (elemLen < 1) {
				return null;
			}
			String result = xml.Substring(elemStart, elemLen);
			return result;
		}

		/// <summary>
		/// Collects each self-closing &lt;msg .../&gt; element in the notifications text and
		/// renders its date, Title and Detail attributes as an HTML fragment.
		/// </summary>
		internal String GetNotifications(String xml) {
			// given raw xml of notifications from server - parse all individual <msg/>
			String elemStartTag = "<" + MESSAGE_TAG;
			String elemEndTag = "/>";
			// Matching is case-insensitive. With no <msg present this returns -1, the first
			// IndexOf in the loop then throws ArgumentOutOfRangeException, and the catch returns
			// an empty string.
			int startIndex = xml.IndexOf(elemStartTag, 0, StringComparison.OrdinalIgnoreCase);
			int xmlLength = xml.Length - startIndex;
			String notifications = "";
			try {
				// xmlLength shrinks by each element's length and startIndex moves to the end of
				// each element, so each message is read once and the loop ends at the last one.
				while (xmlLength > 0) {
					startIndex = xml.IndexOf(elemStartTag, startIndex, StringComparison.OrdinalIgnoreCase);
					if (startIndex == -1) {
						break;
					}
					int endIndex = xml.IndexOf(elemEndTag, startIndex, StringComparison.OrdinalIgnoreCase);
					if (endIndex == -1) {
						break;
					}
					int elemStart = startIndex + elemStartTag.Length;
					int elemLen = endIndex - elemStart;
					if (elemLen == 0) {
						break;
					}
					String msg = xml.Substring(elemStart, elemLen);
					Log.Logger.Information(msg);
					xmlLength -= elemLen;
					startIndex = endIndex;

					// parse the msg for date, title and detail
					string date = GetXmlComponent("date", msg);
					Log.Logger.Information(date);

					string title = DecodeHTML(GetXmlComponent("Title", msg));
					Log.Logger.Information(title);

					string detail = DecodeHTML(GetXmlComponent("Detail", msg));
					Log.Logger.Information(detail);

					// Example: date="1" Title="Hi%20there" Detail="x" gives "<p>1</p><h3>Hi
					// there</h3><p>x</p>"; attributes that are absent or empty are left out.
					string newmsg = "";
					if (date != null) {
						newmsg += "<p>" + date + "</p>";
					}
					if (title != null) {
						newmsg += "<h3>" + title + "</h3>";
					}
					if (detail != null) {
						newmsg += "<p>" + detail + "</p>";
					}

					notifications += newmsg;
				}
			} catch (ArgumentOutOfRangeException) {

			}

			return notifications;
		}

		/// <summary>
		/// Replaces characters with the fixed percent codes listed below; DecodeHTML reverses the
		/// same table. "%" itself is not escaped, and each replacement inserts only "%", digits and
		/// letters, so no code is replaced twice. Null passes through.
		/// </summary>
		internal static String EncodeHTML(String html) {
			if (html == null) return html;
			String htmlCode = html;
			htmlCode = htmlCode.Replace(" ", "%20");
			htmlCode = htmlCode.Replace("\"", "%22");
			htmlCode = htmlCode.Replace("&", "%26");
			// This replaces a pair of single quotes, not a single one, and DecodeHTML restores the
			// pair.
			htmlCode = htmlCode.Replace("''", "%27");
			htmlCode = htmlCode.Replace("/", "%2f");
			htmlCode = htmlCode.Replace("=", "%3d");
			htmlCode = htmlCode.Replace("?", "%3f");

			htmlCode = htmlCode.Replace(".", "%2E");
			htmlCode = htmlCode.Replace("_", "%5F");
			htmlCode = htmlCode.Replace("@", "%40");
			htmlCode = htmlCode.Replace("<", "%60");
			htmlCode = htmlCode.Replace(">", "%62");
			return htmlCode;
		}

		/// <summary>
		/// Reverses EncodeHTML; matching is case-sensitive, so "%2f" is decoded but "%2F" is not.
		/// </summary>
		internal static String DecodeHTML(String html) {
			if (html == null) return html;

			String htmlCode = html;
			htmlCode = htmlCode.Replace("%20", " ");
			htmlCode = htmlCode.Replace("%22", "\"");
			htmlCode = htmlCode.Replace("%26", "&");
			htmlCode = htmlCode.Replace("%27", "''");
			htmlCode = htmlCode.Replace("%2f", "/");
			htmlCode = htmlCode.Replace("%3d", "=");
			htmlCode = htmlCode.Replace("%3f", "?");

			htmlCode = htmlCode.Replace("%2E", ".");
			htmlCode = htmlCode.Replace("%5F", "_");
			htmlCode = htmlCode.Replace("%40", "@");
			htmlCode = htmlCode.Replace("%60", "<");
			htmlCode = htmlCode.Replace("%62", ">");
			return htmlCode;
		}

		/// <summary>
		/// Returns the value of the first name="..." attribute found, matching the name
		/// case-insensitively; a missing, unterminated or empty value gives null.
		/// </summary>
		internal static String GetXmlComponent(String elemName, String xml) {
			String elemEndTag = "\"";
			String elemStartTag = elemName + "=\"";

			int startIndex = xml.IndexOf(elemStartTag, StringComparison.OrdinalIgnoreCase);
			if (startIndex < 0) return null;

			int elemStart = startIndex + elemStartTag.Length;
			int endIndex = xml.IndexOf(elemEndTag, elemStart, StringComparison.OrdinalIgnoreCase);
			if (endIndex < 0) return null;

			int elemLen = endIndex - elemStart;
			if (elemLen < 1) return null;

			String result = xml.Substring(elemStart, elemLen);
			return result;
		}

		/// <summary>
		/// Stores the main key result in isValidated; the add-on key is checked only when the main
		/// key passed and an add-on key exists, otherwise isAddonValidated is left as it was.
		/// Helper errors propagate as exceptions.
		/// </summary>
		internal void ValidateFkv(FKVFile fkv) {
			fkv.isValidated = CheckRegistrationKey(fkv.key, fkv.name, fkv.company,
				fkv.platformTag, fkv.platformVersion, fkv.softwareTag, fkv.softwareVersion,
				fkv.paymentId, fkv.macAddresses);
			if (fkv.isValidated && fkv.addon_key != null) {
				fkv.isAddonValidated = CheckAddonKey(fkv.addon_key, fkv.name, fkv.company,
					fkv.platformTag, fkv.platformVersion, fkv.softwareTag, fkv.softwareVersion,
					fkv.paymentId, fkv.macAddresses, fkv.addons);
			}
		}

		/// <summary>
		/// Rebuilds the signed text from the license fields and asks the helper whether the key
		/// matches it; returns true for PASS, false for FAIL, and throws for a negative exit code
		/// or unrecognized output.
		/// </summary>
		internal bool CheckRegistrationKey(string pRegKey, string pRegName, string pRegCompany,
			string pPlatformTag, string pPlatformVersion, string pSoftwareTag, string pSoftwareVersion,
			string pPurchaseId, string pMacAddress = "") {

			const string startSalt = "<START_SALT> ";
			const string endSalt = " <END_SALT> ";

			// Example with no MAC address: name A, company B, platform P 1, software S 2, purchase
			// 9 gives "<START_SALT> A RMS B RMS P RMS 1 RMS S RMS 2 RMS 9 <END_SALT> ". The
			// fields, separators and order must match what the key was made from.
			string fullString = startSalt + pRegName + " RMS " + pRegCompany + " RMS " + pPlatformTag + " RMS " +
				pPlatformVersion + " RMS " + pSoftwareTag + " RMS " + pSoftwareVersion + " RMS ";

			// The MAC segment is added only for values longer than one character, so the default
			// empty string leaves it out entirely.
			if (pMacAddress.Length > 1) {
				fullString += pMacAddress + " RMS ";
			}

			fullString += pPurchaseId + endSalt;

			// The helper reads its input from a file, so the message and key are written into a
			// timestamped temp file wrapped in message and key elements.
			string tempWrite = Path.GetTempPath() + "RegKey_" + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".txt";
			StreamWriter sw = new StreamWriter(tempWrite);
			sw.Write("<" + MESSAGE_TAG2 + ">" + fullString + "</" + MESSAGE_TAG2 + "><" + KEY_TAG + ">" + pRegKey + "</" + KEY_TAG + ">");
			sw.Close();

			//OK, now that we've got our file let's pass it to the reg checker
			string output;
			int exitCode;
			try {
				exitCode = ExecRegCmd("--validate \"" + tempWrite + "\"", out output);
			} catch (Exception ex) {
				Log.Logger.Error("Failed to exec reg checker!\n" + ex.Message);
				throw new Exception("Failed to exec reg checker!\n" + ex.Message);
			}
			//Use the exit code of the process to determine whether the login succeeded or failed
			if (exitCode < 0) {
				if (output != null) {
					Log.Logger.Error("Failed to validate reg file!\n" + output);
					throw new Exception("Failed to validate reg file!\n" + output);
				} else {
					Log.Logger.Error("Failed to validate reg file!\nError code: " + exitCode.ToString());
					throw new Exception("Failed to validate reg file!\nError code: " + exitCode.ToString());
				}
			}
			// PASS is checked first, so output containing both words counts as a pass.
			if (output.Contains("PASS", StringComparison.Ordinal)) {
				return true;
			} else if (output.Contains("FAIL", StringComparison.Ordinal)) {
				return false;
			} else {
				Log.Logger.Error("Failed to validate reg file!\nOutput: " + output);
				throw new InvalidDataException("Failed to validate reg file!\nOutput: " + output);
			}
		} // end function CheckRegistrationKey

		/// <summary>
		/// Works like CheckRegistrationKey, but the MAC segment is always included and the add-on
		/// list follows the end marker, so the add-on key is checked against the licensed add-ons
		/// as well as the license fields.
		/// </summary>
		internal bool CheckAddonKey(string pAddonKey, string pRegName, string pRegCompany,
		string pPlatformTag, string pPlatformVersion, string pSoftwareTag, string pSoftwareVersion,
		string pPurchaseId, string pMacAddress, string pAddons) {

			const string startSalt = "<START_SALT> ";
			const string endSalt = " <END_SALT> ";

			string fullString = startSalt + pRegName + " RMS " + pRegCompany + " RMS " + pPlatformTag + " RMS " +
				pPlatformVersion + " RMS " + pSoftwareTag + " RMS " + pSoftwareVersion + " RMS " +
				pMacAddress + " RMS " + pPurchaseId + endSalt + " RMS " + pAddons;

			string tempWrite = Path.GetTempPath() + "RegKey_" + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".txt";
			StreamWriter sw = new StreamWriter(tempWrite);
			sw.Write("<" + MESSAGE_TAG2 + ">" + fullString + "</" + MESSAGE_TAG2 + "><" + KEY_TAG + ">" + pAddonKey + "</" + KEY_TAG + ">");
			sw.Close();

			//OK, now that we've got our file let's pass it to the reg checker
			string output;
			int exitCode;
			try {
				exitCode = ExecRegCmd("--validate \"" + tempWrite + "\"", out output);
			} catch (Exception ex) {
				throw new Exception("Failed to exec reg checker!\n" + ex.Message);
			}
			//Use the exit code of the process to determine whether the login succeeded or failed
			if (exitCode < 0) {
				if (output != null)
					throw new Exception("Failed to validate reg file!\n" + output);
				else
					throw new Exception("Failed to validate reg file!\nError code: " + exitCode.ToString());
			}
			if (output.Contains("PASS", StringComparison.Ordinal)) {
				return true;
			} else if (output.Contains("FAIL", StringComparison.Ordinal)) {
				return false;
			} else {
				throw new InvalidDataException("Failed to validate reg file!\nOutput: " + output);
			}
		} // end function CheckAddonKey

		/// <summary>
		/// Returns the helper's standard output for an unpacked license file; only a negative exit
		/// code counts as failure.
		/// </summary>
		internal string UnzipRegKey(String pPath) {
			string output;
			int exitCode;
			try {
				exitCode = ExecRegCmd("--unzip \"" + pPath + "\"", out output);
			} catch (Exception ex) {
				Log.Logger.Error("Failed to exec reg checker!\n" + ex.Message);
				throw new Exception("Failed to exec reg checker!\n" + ex.Message);
			}

			if (exitCode < 0) {
				if (output != null) {
					Log.Logger.Error("Failed to unzip reg file!\n" + output);
					throw new Exception("Failed to unzip reg file!\n" + output);
				} else {
					Log.Logger.Error("Failed to unzip reg file!\nError code: " + exitCode.ToString());
					throw new Exception("Failed to unzip reg file!\nError code: " + exitCode.ToString());
				}
			}

			return output;
		} // end function UnzipRegKey

		/// <summary>
		/// Passes only the file name, not its full path, to the elevated helper, which runs in the
		/// helper's working directory; a negative exit code is an error.
		/// </summary>
		internal void AdminDelete(string licFile) {
			int exitCode = 0;
			try {
				exitCode = ExecRegCmdAdmin("--delete \"" + licFile + "\"");
			} catch (Exception ex) {
				Log.Logger.Error("Failed to run registration helper!\n" + ex.Message);
				throw new Exception("Failed to exec registration helper!\n" + ex.Message);
			}

			if (exitCode < 0) {
				Log.Logger.Error("Failed to admin delete license file! - Error code: " + exitCode.ToString());
				throw new Exception("Failed to admin delete license file!\nError code: " + exitCode.ToString());
			}
		}

		/// <summary>
		/// Elevation through the "runas" verb needs UseShellExecute, which rules out redirecting
		/// output, so only the exit code is returned. Process.Start throws if elevation is refused,
		/// which AdminDelete turns into an error.
		/// </summary>
		internal int ExecRegCmdAdmin(String pArgs) {
			int exitCode;
			SharedData share = SharedData.Instance;
			ProcessStartInfo procInfo = new ProcessStartInfo() {
				Arguments = pArgs,
				CreateNoWindow = true,
				UseShellExecute = true,
				WorkingDirectory = share.MonkeyDir,
				FileName = share.HelperPath,
				Verb = "runas"
			};

			Process proc = Process.Start(procInfo);
			proc.WaitForExit();
			exitCode = proc.ExitCode;
			proc.Close();

			return exitCode;
		}

		/// <summary>
		/// Runs the helper without a window and returns its exit code, with everything it printed
		/// in pOutput.
		/// </summary>
		internal int ExecRegCmd(String pArgs, out string pOutput) {
			SharedData share = SharedData.Instance;
			ProcessStartInfo procInfo = new ProcessStartInfo() {
				Arguments = pArgs,
				CreateNoWindow = true,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = share.MonkeyDir,
				FileName = share.HelperPath
			};

			Process proc = Process.Start(procInfo);
			StreamReader reader = proc.StandardOutput;
			// Output is read to the end before waiting for exit; waiting first could stall if the
			// helper fills the pipe buffer while nothing reads it.
			pOutput = reader.ReadToEnd();
			proc.WaitForExit();
			int exitCode = proc.ExitCode;
			proc.Close();

			return exitCode;
		}

		/// <summary>
		/// Builds the form-encoded body for the current event; event_data is a "~key:value" list.
		/// Pulse and deactivation send the MAC addresses stored in the license file, other events
		/// send the machine's current ones.
		/// </summary>
		private string GetPostString() {
			string postString = "";
			string eData;
			SharedData share = SharedData.Instance;
			string macAddress = share.macAddresses;
			string compName = regComputerName;

			if (currentEvent == CurrentEvent.PULSECHECK || currentEvent == CurrentEvent.DEACTIVATE) {
				macAddress = currentFkv.macAddresses;
			}

			switch (currentEvent) {
				case CurrentEvent.ACTIVATE_LOGIN:
					// Login sends a fixed payment id of "0" along with the account email, password
					// and computer name, with the whole event data passed through EncodeHTML.
					eData = string.Format("~software_id_num:{0}~payment_id:{1}~email:{2}~password:{3}~nickname:{4}", softwareId, "0", regEmail, regPassword, compName);
					postString = string.Format("event_name={0}&mac_address={1}&event_data={2}", "LOGIN", macAddress.Replace(" ", "%20"), EncodeHTML(eData));
					break;
				case CurrentEvent.PULSECHECK:
					eData = string.Format("~payment_id:{0}~software_id_num:{1}~software_version:{2}~offline_use:{3}", currentFkv.paymentId, softwareId, softwareVersion, offlineUses);
					// Pulse data only has spaces replaced, so values are sent otherwise as they
					// are; offline_use tells the server how many pulses in a row failed.
					postString = string.Format("event_name={0}&mac_address={1}&event_data={2}", "PULSE", macAddress.Replace(" ", "%20"), eData.Replace(" ", "%20"));
					break;
				case CurrentEvent.ACTIVATION:
					// Activation sends the fields filled in by CheckLegacyFkvFile, with spaces
					// escaped as %20; customer_name joins name and company with a hyphen.
					eData = string.Format("~name:{0}~company:{1}~reg_key:{2}~mac_address:{3}~platform_id:{4}~platform_version:{5}~software_id:{6}~software_version:{7}~notification:{8}",
						regName, regCompany, regKey, macAddress, platformTag, platformVersion, softwareTag, softwareVersion, purchaseId);

					postString = string.Format("software_id={0}&version_number={1}&mac_address={2}&event_name={3}&event_data={4}&customer_name={5}-{6}",
						softwareTag.Replace(" ", "%20"),
						softwareVersion.Replace(" ", "%20"),
						macAddress.Replace(" ", "%20"),
						"ACTIVATION_EVENT", eData.Replace(" ", "%20"),
						regName.Replace(" ", "%20"),
						regCompany.Replace(" ", "%20"));
					break;
				case CurrentEvent.DEACTIVATE:
					eData = string.Format("~payment_id:{0}", currentFkv.paymentId);
					postString = string.Format("event_name={0}&mac_address={1}&event_data={2}", "DEACTIVATE", macAddress.Replace(" ", "%20"), eData.Replace(" ", "%20"));
					break;
			}
			return postString;
		}

		/// <summary>
		/// Posts the body synchronously and returns the status code with the reply text in
		/// pResponseString. A failure status throws with the reply body as the message, while a
		/// transport failure is logged and returned as BadRequest.
		/// </summary>
		internal HttpStatusCode PostWebRequest(ref String pResponseString) {
			String postData = GetPostString();
			byte[] bytes = Encoding.UTF8.GetBytes(postData);
			String server = Properties.Settings.Default.activation_server;
			// Every event goes to the Activate/Login path except file activation, which uses the
			// _Activate.aspx page.
			String targetPost = server + "/Activate/Login";
			if ( currentEvent == CurrentEvent.ACTIVATION ) {
				targetPost = server + "/_Activate.aspx";
			}

			try {
				using (ByteArrayContent content = new ByteArrayContent(bytes)) {
					content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
					// Blocking on the task is acceptable here because this runs on the worker
					// thread, not the UI thread.
					HttpResponseMessage result = client.PostAsync(targetPost, content).GetAwaiter().GetResult();
					HttpStatusCode resultCode = result.StatusCode;
					if (result.IsSuccessStatusCode) {
						pResponseString = result.Content.ReadAsStringAsync().GetAwaiter().GetResult();
						return resultCode;
					} else {
						string errorMessage = result.Content.ReadAsStringAsync().GetAwaiter().GetResult();
						Log.Logger.Error("Registration server communication error!\n" + errorMessage);
						throw new Exception("Registration server communication error!\n" + errorMessage);
					}
				}
			} catch (HttpRequestException ex) {
				Log.Logger.Error($"HTTP request failed: {ex.Message}");
				return HttpStatusCode.BadRequest;
			}
		}

		/// <summary>
		/// Writes the pulse result and offline count to a temp file and hands it to the helper; the
		/// previous pulse file, if still present, is removed and lowers the count by one, not below
		/// zero.
		/// </summary>
		public void CreateOutputFile() {
			String processed = Properties.Settings.Default.last_pulse;

			// The stored name of the previous pulse file is used only when longer than two
			// characters. Example: offlineUses 3 and that file still in temp gives 2 before the
			// new file is written.
			if (processed.Length > 2) {
				String tryFile = Path.GetTempPath() + processed;
				if (File.Exists(tryFile)) {
					File.Delete(tryFile);
					offlineUses = Math.Max(0, offlineUses - 1);
				}
			}

			string status = pulseResult.ToString();
			Log.Logger.Information(status);

			String path = Path.GetTempPath() + pulseFileName;
			Log.Logger.Information(path);
			// The result is the enum name, such as PULSE_TIMEOUT, and the key element is always
			// written empty.
			string output = $"<key></key>\n<result>{status}</result>\n<offline_use>{offlineUses}</offline_use>";
			File.WriteAllText(path, output);

			// The file name is remembered as the last pulse only when the helper exits with 0, so
			// a later run deletes it only after it was accepted.
			int exitCode = ExecRegCmd("--pulse \"" + path + "\"", out _);
			if (exitCode == 0) {
				Properties.Settings.Default.last_pulse = pulseFileName;
				Properties.Settings.Default.Save();
			}
		}

		/// <summary>
		/// Maps a software tag to the numeric id string the server expects, "0" for unknown tags;
		/// several tags share one id, and the tags are distinct, so at most one assignment applies.
		/// </summary>
		public static string GetSoftwareId(String softwareTag) {
			String pSoftwareId = "0";
			if (softwareTag.Equals("FC_AE_PLUGIN_WIN_PRO", StringComparison.Ordinal)) pSoftwareId = "5";
			if (softwareTag.Equals("FC_AE_PLUGIN_OSX_PRO", StringComparison.Ordinal)) pSoftwareId = "5";
			if (softwareTag.Equals("FC_BUNDLE", StringComparison.Ordinal)) pSoftwareId = "9";
			if (softwareTag.Equals("FC_OFX_WIN", StringComparison.Ordinal)) pSoftwareId = "11";
			if (softwareTag.Equals("FC_OFX_MAC", StringComparison.Ordinal)) pSoftwareId = "11";
			if (softwareTag.Equals("FC_MC_MAC", StringComparison.Ordinal)) pSoftwareId = "14";
			if (softwareTag.Equals("FC_MC_WIN", StringComparison.Ordinal)) pSoftwareId = "14";
			if (softwareTag.Equals("FC_STAND_ALONE_PRO", StringComparison.Ordinal)) pSoftwareId = "15";
			if (softwareTag.Equals("CINEMATCH_PP", StringComparison.Ordinal)) pSoftwareId = "17";
			if (softwareTag.Equals("CM_OFX_PLUGIN", StringComparison.Ordinal)) pSoftwareId = "19";
			if (softwareTag.Equals("CM_BUNDLE", StringComparison.Ordinal)) pSoftwareId = "20";

			// ids for Halation v2
			if (softwareTag.Equals("HALATION_PP", StringComparison.Ordinal)) pSoftwareId = "40";
			if (softwareTag.Equals("HALATION_OFX", StringComparison.Ordinal)) pSoftwareId = "37";
			if (softwareTag.Equals("HALATION_BUNDLE", StringComparison.Ordinal)) pSoftwareId = "41";
			if (softwareTag.Equals("HAZY_PP", StringComparison.Ordinal)) pSoftwareId = "28";
			if (softwareTag.Equals("HAZY_OFX", StringComparison.Ordinal)) pSoftwareId = "24";
			if (softwareTag.Equals("HAZY_BUNDLE", StringComparison.Ordinal)) pSoftwareId = "29";
			if (softwareTag.Equals("GRAIN_PP", StringComparison.Ordinal)) pSoftwareId = "34";
			if (softwareTag.Equals("GRAIN_OFX", StringComparison.Ordinal)) pSoftwareId = "31";
			if (softwareTag.Equals("GRAIN_BUNDLE", StringComparison.Ordinal)) pSoftwareId = "35";

			return pSoftwareId;
		}
	} // end class WebActivation
}
