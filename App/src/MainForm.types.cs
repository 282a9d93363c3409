/*
 * Two nested helpers. ChannelState holds the per-channel record stored in channels, and
 * ServerAccessCheck carries a server and provisioning from ResolveServerAsync, both for matching
 * and for posting a gated apply to the UI thread.
 */
namespace App;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.Versioning;
using App.Text;
using Roip.Clients;
using Roip.Dispatch;

[SupportedOSPlatform("windows")]
partial class MainForm
{
    /// <summary>
    /// The fields are mutable; AddChannel sets Session after construction, and the session handlers
    /// update Speaker and LastError.
    /// </summary>
    private sealed class ChannelState(OpenChannel channel, ChannelPanel view, ServerDefinition? server)
    {
        public OpenChannel Channel = channel;
        public ChannelPanel View = view;
        public ServerDefinition? Server = server;
        public ChannelSession? Session;
        public string Speaker = StringTable.GetText19();
        public string LastError = StringTable.GetText19();
    }

	private sealed class ServerAccessCheck
	{
		public ServerDefinition server = null!;
		public MainForm owner = null!;
		public Provisioning provisioning = null!;

		public bool SameAccessAs(ServerDefinition candidate)
		{
			return candidate.Access.SameChannel(this.server.Access);
		}

		/// <summary>
		/// Tries the refresh gate without waiting. If the gate is busy, it sets nextRefresh to now
		/// so the next timer tick refreshes instead.
		/// </summary>
		public async void ApplyWithGateAsync()
		{
			if (this.owner.closing) return;
			if (!await this.owner.refreshGate.WaitAsync(0))
			{
				this.owner.nextRefresh = DateTime.UtcNow;
				return;
			}
			try
			{
				await this.owner.ApplyProvisioningAsync(this.provisioning);
			}
			catch (Exception exception)
			{
				StorageHelper.AppendLog(StringTable.GetText189() + exception.Message);
			}
			finally
			{
				this.owner.refreshGate.Release();
			}
		}
	}
}
