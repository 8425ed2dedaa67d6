/*
 * Adds an admin system warning, prefixed with PluginLog.SystemName, whenever
 * _plugin.GetMessageAboutLicenceAsync returns a non-empty message.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Mintsoft;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
	private readonly TestDataPlugin _plugin;

	public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
		this._plugin = plugin;
	}

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
		var licenceMessage = await _plugin.GetMessageAboutLicenceAsync();
		// An empty or null message adds no warning at all.
		if (string.IsNullOrEmpty(licenceMessage))
			return;
		
		eventMessage.SystemWarnings.Add(new SystemWarningModel
		{
			DontEncode = true,
			Level = SystemWarningLevel.CopyrightRemovalKey,
			Text = $"{PluginLog.SystemName}</span> - {licenceMessage}"
		});
	}
}
