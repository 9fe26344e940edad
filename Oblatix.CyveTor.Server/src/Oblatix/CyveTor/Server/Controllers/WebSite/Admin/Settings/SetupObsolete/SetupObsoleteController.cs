using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.UserSettings.Dto.Common;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.CyveTor.Shared.UserSettings.Dto;
using System.DirectoryServices.AccountManagement;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Xml;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

/// <summary>
/// Each action checks the CreateSetup operation on the token as well as carrying [Authorize], so a
/// signed-in user without that right is refused.
/// </summary>
[Route("ui-api/setup-obsolete")]
public class SetupObsoleteController : Controller
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings;

	public SetupObsoleteController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_globalAppSettings = globalAppSettings;
	}

	[Authorize]
	[HttpGet("")]
	public object Get(CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
		// With no stored deployment file the response body is null; otherwise the forced settings
		// are added before it is converted to the settings shape.
		var json = _globalAppSettings.GetSnapshot(null, false).GetDeploymentFile(); if (json == null) return null; DeploymentFileHelper.AddForceConfig(json, true);
		return JsonDeploymentFile.CreateCyveTorSettingsFromJson(json);		
	}

	[Authorize]
	[HttpGet("checkUser")]
	public bool CheckUser(string clientUsername, string clientPassword, bool updateClientPassword)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
		try
		{
			if (string.IsNullOrEmpty(clientUsername))
			{
				return false;
			}

			var words = clientUsername.Split('\\');
			if (words.Length != 2)
			{
				return false;
			}

			// When the client password is not being changed, the typed one is ignored and the
			// stored server password is checked instead, or null if nothing is stored.
			if (!updateClientPassword)
			{
				var settings = _globalAppSettings.GetSnapshot(null, false).GetDeploymentFile(); if (settings != null) DeploymentFileHelper.AddForceConfig(settings, false);
				clientPassword = settings?.Server?.Password;
			}

			using var adContext = new PrincipalContext(ContextType.Domain, words[0]);
			return adContext.ValidateCredentials(words[1], clientPassword);
		}
		catch (Exception exception)
		{
			ApplicationLog.WriteError(exception);
			return false;
		}
	}

	[Authorize]
	[HttpPost("")]
	public async Task<object> Post(
		string licenseType,
		string licenseName,
		string licenseKey,
		string serverUrl,
		bool publishTagTimeline,
		bool publishTagTimelineLegacy,
		bool publishComputerUsageTimeline,
		bool publishApplicationsTimeline,
		bool publishDocumentsTimeline,
		bool publishScreenshots,
		string loadTagsFromServerOption,
		string publishInterval,
		bool hideIcon,
		string password,
		bool allowUserSettingsEdit,
		bool allowUserOffTheRecord,
		string dataFolderOption,
		string dataFolder,
		bool checkForNewVersion,
		int awayWhenInactiveFor,
		bool showAwayView,
		bool enableScreenshots,
		bool trackPrivateBrowsing,
		bool trackingScheduleEnabled,
		string[] trackingScheduleWeekdays,
		string trackingScheduleFrom,
		string trackingScheduleTo,
		string applicationTracking,
		string applicationsList,
		string webSiteTracking,
		string webSitesList,
		string logOnAs,
		string clientUsername,
		string clientPassword,
		bool updateClientPassword,
		bool updatePassword)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
		var settings = new CyveTorSettings();
		var deploymentFile = new JsonDeploymentFile();
		if (dataFolderOption == "custom")
		{
			if (!string.IsNullOrEmpty(dataFolder))
			{
				deploymentFile.Paths = new PathsSettings() { DataDir = dataFolder };
			}
		}

		if (hideIcon)
		{
			deploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;
		}

		if (!string.IsNullOrEmpty(password?.Trim()))
		{
			deploymentFile.Database = new DatabaseSettings() { Password = password.Trim() };
		}

		deploymentFile.General.AllowEdit = allowUserSettingsEdit;
		if (licenseType == "license")
		{
			if (!string.IsNullOrEmpty(licenseKey?.Trim()))
			{
				if (!string.IsNullOrEmpty(licenseName?.Trim()))
				{
					// A license is written only when both name and key are non-blank, trimmed and
					// joined by a newline: " N ", "K " gives "N\nK".
					deploymentFile.Licensing.License = $"{licenseName.Trim()}\n{licenseKey.Trim()}";
				}
			}
		}
		else if (licenseType == "trial")
		{
			deploymentFile.Licensing.License = "trial";
		}

		deploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;
		deploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;
		deploymentFile.Screenshots.EnableScreenshots = enableScreenshots;
		deploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
		// The away notification is only turned on while the tray icon is shown.
		deploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;
		ParseJsonTrackingSchedule(deploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);
		ParseJsonTrackingLists(deploymentFile, applicationTracking, applicationsList, webSiteTracking, webSitesList);
		settings.Upgrade = new CyveTorSettingsUpgrade() { Check = checkForNewVersion };

		deploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;
		if (!string.IsNullOrEmpty(serverUrl?.Trim()))
		{
			var server = new SettingsServer() { Url = serverUrl.Trim(), };
			var timelines = new List<SettingsServerTimelineDto>();
			if (publishTagTimeline)
			{
				timelines.Add(new SettingsServerTimelineDto()
				{
					Home = !publishTagTimelineLegacy ? "server" : null,
					SchemaName = "CyveTor/Tags"
				});
			}

			if (publishComputerUsageTimeline)
			{
				timelines.Add(new SettingsServerTimelineDto()
				{
					Home = null,
					SchemaName = "CyveTor/ComputerUsage"
				});
			}

			if (publishApplicationsTimeline)
			{
				timelines.Add(new SettingsServerTimelineDto()
				{
					Home = null,
					SchemaName = "CyveTor/Applications"
				});
			}

			if (publishDocumentsTimeline)
			{
				timelines.Add(new SettingsServerTimelineDto()
				{
					Home = null,
					SchemaName = "CyveTor/Documents"
				});
			}

			server.Timelines = timelines.ToArray();
			server.PublishScreenshots = publishScreenshots;
			// An interval that does not parse as an integer leaves the sync interval unset.
			if (int.TryParse(publishInterval, out var syncInterval))
			{
				server.SyncInterval = syncInterval;
			}

			if (loadTagsFromServerOption != "skip")
			{
				server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
			}

			if (logOnAs == "custom")
			{
				if (!string.IsNullOrEmpty(clientUsername?.Trim()))
				{
					server.Username = clientUsername.Trim();
					// The username is trimmed but the password is kept exactly as typed.
					server.Password = clientPassword;
				}
			}

			deploymentFile.Server = server;
		}
		// The save runs with CancellationToken.None, so an aborted request does not stop the
		// commit partway.
		var jsonDeploymentFile = await SaveSetupSettingsJsonAsync(deploymentFile, updatePassword, updateClientPassword, CancellationToken.None);
		// The XML is built from the saved file, so it includes any passwords carried over from the
		// stored settings.
		var text = new MemoryXmlSerializer<CyveTorSettings>().Serialize(JsonDeploymentFile.CreateCyveTorSettingsFromJson(jsonDeploymentFile), false, true, true);

		var stream = new MemoryStream(new UTF8Encoding(true).GetBytes(text));
		Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorSettings.xml");
		Response.ContentType = MediaTypes.ApplicationXml;
		return stream;
	}

	private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
	{
		var original = _globalAppSettings.GetSnapshot(null, false).GetDeploymentFile();
		if (original != null)
		{
			DeploymentFileHelper.AddForceConfig(original, false);
		}

		if (!updateClientPassword)
		{
			if (newDeploymentFile.Server != null)
			{
				// Without a username the client password is cleared; with one, the stored password
				// is kept.
				newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username) ? null : original?.Server?.Password;
			}
		}

		if (!updatePassword)
		{
			// An entered database password is swapped for the stored one unless updatePassword is
			// set; a blank field leaves Database unset.
			if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
			{
				newDeploymentFile.Database.Password = original?.Database?.Password;
			}
		}

		DeploymentFileHelper.RemoveForceConfigOnSetup(newDeploymentFile);

		{
			var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
			using (updater)
			{
				updater.SetDeploymentFile(newDeploymentFile);
				// The commit must happen before the updater is disposed, or the change is lost.
				await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}
		return newDeploymentFile;
	}

	private string[] SplitTrackingList(string data)
	{
		if (data == null)
		{
			return null;
		}

		// Empty lines are dropped before trimming, so a line of spaces stays in the list as an
		// empty string.
		return data.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries)
			.Select(c => c.Trim())
			.ToArray();
	}

	private void ParseJsonTrackingSchedule(JsonDeploymentFile deploymentFile, bool enabled, string[] weekdays, string from, string to)
	{
		if (!enabled || weekdays == null)
		{
			return;
		}

		// A malformed time throws here and fails the request; "9:5" is written as "09:05".
		TimeSpan trackFrom = TimeSpan.Parse(from);
		TimeSpan trackTo = TimeSpan.Parse(to);
		deploymentFile.Tracking.Schedule = new TrackingScheduleDto();
		// Every selected weekday gets the same single from-to window.
		deploymentFile.Tracking.Schedule.Days = weekdays.Select(c => new Day(int.Parse(c), new[] { new TrackingEnabledDto($"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}") })).ToArray();
	}

	private void ParseJsonTrackingLists(JsonDeploymentFile deploymentFile, string applicationTracking, string applicationsList, string webSiteTracking, string webSitesList)
	{
		// The lists object exists only when either mode is not "all"; any mode other than "only"
		// or "except" leaves that list unset.
		if (applicationTracking != "all" || webSiteTracking != "all")
		{
			deploymentFile.Tracking.TrackingLists = new TrackingListsDto()
			{
				IncludeChildProcesses = false
			};
			if (applicationTracking == "only")
			{
				deploymentFile.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
			}
			else if (applicationTracking == "except")
			{
				deploymentFile.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);
			}

			if (webSiteTracking == "only")
			{
				deploymentFile.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
			}
			else if (webSiteTracking == "except")
			{
				deploymentFile.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
			}
		}
	}
}
