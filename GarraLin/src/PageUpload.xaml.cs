/*
 * A Xamarin.Forms page that manages the files of one upload session, keyed by the GUID passed in,
 * and keeps two bound lists in step with the server: one for PATTERN entries and one for every
 * other type. The constructor builds the commands, inflates the XAML, then starts LoadSessionFiles
 * without awaiting it. Adding files encodes each name and cd to BASE64, posts MOB_ADDFILES, then
 * applies the server's remove and files lists. Deleting posts MOB_REMOVEFILE. After each change,
 * UpdateUploadButton asks MOB_GETSESSIONCANSTART and sets the start command's Execute flag, which
 * decides what that command does.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using VGRecoveryServer.Common;

namespace GarraLin
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PageUpload: global::Xamarin.Forms.ContentPage
	{
		public MainPage MainPage { get; }

		/// <summary>
		/// Both lists hold server-returned entries whose nm is already decoded from BASE64. Any
		/// entry whose type is not PATTERN is listed here, including drive entries.
		/// </summary>
		public ObservableCollection<ResponseTypeSessionFile> BindingFilesDamaged { get; } = new ObservableCollection<ResponseTypeSessionFile>();

		public ObservableCollection<ResponseTypeSessionFile> BindingFilesPattern { get; } = new ObservableCollection<ResponseTypeSessionFile>();

		/// <summary>
		/// Session identifier sent with every DoRequest call this page makes.
		/// </summary>
		private String GUID;

		public PageUpload(GarraLin.MainPage mainPage, string guid)
		{
			this.MainPage = mainPage;
			this.GUID = guid;

			try
			{
				// The parameter is the bound list entry; anything else is ignored. The server
				// removal comes first, so if that request throws, the catch runs and both lists
				// stay as they were.
				CommandDeleteFile = new Command(async (args) => {
					try
					{
						ResponseTypeSessionFile file = args as ResponseTypeSessionFile;

						if (file != null)
						{
							// Remove from server
							await this.MainPage.DoRequest("MOB_REMOVEFILE", null, GUID, new Newtonsoft.Json.Linq.JObject()
								{
									{ "fg", file.gd }
								});

							// Remove from lists
							removeFilesFromList(new List<ResponseTypeSessionFile>() { file });

							// Update upload button
							UpdateUploadButton();
						}
					}
					catch (Exception e)
					{
						this.MainPage.ErrorOccured(e);
					}
				});


				// Execute mirrors the last MOB_GETSESSIONCANSTART answer. When it is true, the
				// upload is started; on success the page is popped and the main page is told the
				// session list changed.
				ToolbarCommandStartUpload = new ToolbarCommand(this.MainPage, true, async () =>
				{
					try
					{
						if (ToolbarCommandStartUpload.Execute)
						{
							ServerResponse response = await this.MainPage.DoRequest("MOB_STARTUPLOAD", null, GUID);
							if (response.Success)
							{
								this.MainPage.PopAsync();
								this.MainPage.OnSessionListHasChanged();
							}
							else if ((response.State == ResponseState.RATE_LIMIT) && (response.PropertyExists("trial")))
							{
								// A rate-limited reply that carries a trial value shows the
								// trial-limit alert with that value formatted into the caption.
								DisplayAlert(string.Format(res.ApplicationResource.TRIAL_LIMIT_CAPTION, response.Property("trial")), res.ApplicationResource.FREE_TRIAL, res.ApplicationResource.OK);
							}
						}
						else
						{
							// The session cannot start yet, so explain why. The damaged list is
							// checked first; if both lists have entries, no message is shown.
							if (BindingFilesDamaged.Count == 0)
							{
								DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.UPLOAD_NOT_POSSIBLE_NO_DAMAGED, res.ApplicationResource.OK);
							}
							else if (BindingFilesPattern.Count == 0)
							{
								DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.UPLOAD_NOT_POSSIBLE_NO_PATTERN, res.ApplicationResource.OK);
							}
							
							
						}
					}
					catch (Exception e)
					{
						this.MainPage.ErrorOccured(e);
					}
				});
				ToolbarCommandStartUpload.Active = true;


				ToolbarCommandAddFilesDamaged = new ToolbarCommand(this.MainPage, true, async () => {
					try
					{
						await AddFilesToUpload(FileItemType.FILE);
					}
					catch (Exception e)
					{
						this.MainPage.ErrorOccured(e);
					}
				});
				ToolbarCommandAddFilesDamaged.Active = true;

				ToolbarCommandAddFilesPattern = new ToolbarCommand(this.MainPage, true, async () => {
					try
					{
						await AddFilesToUpload(FileItemType.PATTERN);
					}
					catch (Exception e)
					{
						this.MainPage.ErrorOccured(e);
					}
				});
				ToolbarCommandAddFilesPattern.Active = true;

				ToolbarCommandAddDataCarrier = new ToolbarCommand(this.MainPage, true, async () => {
					try
					{
						await AddFilesToUpload(FileItemType.DRIVE);
					}
					catch (Exception e)
					{
						this.MainPage.ErrorOccured(e);
					}
				});
				// This button is enabled only when the client reports the data-carrier feature.
				ToolbarCommandAddDataCarrier.Active = this.MainPage.Client.FEATUREDataCarrier;

				// These delegate to the matching toolbar command, so a tap on the page runs the
				// same handler as the toolbar.
				CommandUploadDamaged = new Command(async() => {
					try
					{
						ToolbarCommandAddFilesDamaged.Command.Execute(null);
					}
					catch (Exception e)
					{
						this.MainPage.ErrorOccured(e);
					}
				});

				CommandUploadPattern = new Command(async() =>
				{
					try
					{
						ToolbarCommandAddFilesPattern.Command.Execute(null);
					}
					catch (Exception e)
					{
						this.MainPage.ErrorOccured(e);
					}
				});

				// The commands are assigned before the XAML is loaded, so they already exist when
				// it is inflated.
				InitializeComponent();

				// Not awaited, so the constructor returns while the file list is still loading.
				LoadSessionFiles();
			}
			catch (Exception e)
			{
				this.MainPage.ErrorOccured(e);
			}
		}

		public ToolbarCommand ToolbarCommandStartUpload { get; }

		public ToolbarCommand ToolbarCommandAddFilesDamaged { get; }

		public ToolbarCommand ToolbarCommandAddDataCarrier { get; }

		public ToolbarCommand ToolbarCommandAddFilesPattern { get; }


		public ICommand CommandDeleteFile { get; }

		public ICommand CommandUploadDamaged { get; }

		public ICommand CommandUploadPattern { get; }



		private async Task UpdateUploadButton()
		{
			try
			{
				ServerResponse response = await MainPage.DoRequest("MOB_GETSESSIONCANSTART", null, GUID);

				// Any unsuccessful reply disables starting. Later clicks then show the empty-list
				// hints instead of uploading.
				ToolbarCommandStartUpload.Execute = response.Success;
			}
			catch (Exception e)
			{
				this.MainPage.ErrorOccured(e);
			}
		}

		private async Task AddFilesToUpload(FileItemType type)
		{

			try
			{
				// Get selected files
				List<RequestTypeSessionFile> files = await MainPage.Client.GetFilesToUpload(type);

				// Add files
				if ((files == null) || (files.Count == 0))
				{
					// No files selected
					return;
				}

				// The empty-file check runs before the names are encoded. Files with ct 0 are
				// still sent, and the hint appears whether or not the upload succeeded.
				bool foundEmptyFiles = false;
				foreach (RequestTypeSessionFile file in files)
				{
					if (file.ct == 0)
					{
						foundEmptyFiles = true;
						break;
					}
				}

				// Encode to BASE64 for transfer
				foreach (RequestTypeSessionFile requestSessionFile in files)
				{
					// Encodes in place, so the request objects returned by GetFilesToUpload no
					// longer hold plain text.
					requestSessionFile.nm = requestSessionFile.nm.ToBase64();
					requestSessionFile.cd = requestSessionFile.cd.ToBase64();
				}

				// Upload files
				ServerResponse response = await MainPage.DoRequest("MOB_ADDFILES", null, GUID, new Newtonsoft.Json.Linq.JObject()
				{
					{ "files", Newtonsoft.Json.Linq.JArray.FromObject(files, MainPage.JsonSerializerCache) }
				});

				if (response.Success)
				{
					// Maybe some files were removed. Do it in the UI
					List<ResponseTypeSessionFile> removedFiles = new List<ResponseTypeSessionFile>();
					// The guids to remove are matched against both lists and gathered first.
					// Removing items while foreach walks an ObservableCollection would throw.
					foreach (string fileGuid in response.Response["remove"].ToObject<List<string>>())
					{
						// Pattern files
						foreach (ResponseTypeSessionFile fileResponse in BindingFilesPattern)
						{
							if (fileResponse.gd == fileGuid)
							{
								removedFiles.Add(fileResponse);
							}
						}

						// Damaged files
						foreach (ResponseTypeSessionFile fileResponse in BindingFilesDamaged)
						{
							if (fileResponse.gd == fileGuid)
							{
								removedFiles.Add(fileResponse);
							}
						}
					}
					// Removals are applied before additions. For example, remove ["A"] with files
					// [B] takes A out of whichever list held it, then adds B.
					removeFilesFromList(removedFiles);

					// Add files
					addFilesToLists(response.Response["files"].ToObject<List<ResponseTypeSessionFile>>());

					// Update upload button
					UpdateUploadButton();
				}

				if (foundEmptyFiles)
				{
					DisplayAlert(res.ApplicationResource.MSG_INFO, res.ApplicationResource.OPENFILE_EMPTY, res.ApplicationResource.OK);
				}
			}
			catch (Exception e)
			{
				this.MainPage.ErrorOccured(e);
			}
		}



		private async Task LoadSessionFiles()
		{
			try
			{
				ServerResponse response = await this.MainPage.DoRequest("MOB_GETFILES", null, GUID);

				if (response.Success)
				{
					// The entries come back with nm still in BASE64; addFilesToLists decodes them.
					List<ResponseTypeSessionFile> files = response.Response["files"].ToObject<List<ResponseTypeSessionFile>>();
					addFilesToLists(files);
				}

				// Update upload button
				UpdateUploadButton();
			}
			catch (Exception e)
			{
				this.MainPage.ErrorOccured(e);
			}
		}

		/// <summary>
		/// Decodes nm in place, so each entry must pass through here only once, or it would be
		/// decoded twice. If an exception stops the loop, the entries already added stay in the
		/// lists.
		/// </summary>
		private void addFilesToLists(List<ResponseTypeSessionFile> files)
		{
			try
			{
				foreach (ResponseTypeSessionFile file in files)
				{
					// Decode BASE64
					file.nm = file.nm.FromBase64();

					// Add ti list
					if (file.tp == FileItemType.PATTERN)
					{
						BindingFilesPattern.Add(file);
					}
					else
					{
						BindingFilesDamaged.Add(file);
					}
				}
			}
			catch (Exception e)
			{
				this.MainPage.ErrorOccured(e);
			}
		}

		/// <summary>
		/// The list is chosen by tp, matching the routing in addFilesToLists. An entry that is not
		/// in its list is simply skipped by Remove.
		/// </summary>
		private void removeFilesFromList(List<ResponseTypeSessionFile> files)
		{
			try
			{
				foreach (ResponseTypeSessionFile file in files)
				{
					if (file.tp == FileItemType.PATTERN)
					{
						BindingFilesPattern.Remove(file);
					}
					else
					{
						BindingFilesDamaged.Remove(file);
					}
				}
			}
			catch (Exception e)
			{
				this.MainPage.ErrorOccured(e);
			}
		}
	}
}
