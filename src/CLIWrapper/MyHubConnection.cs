/*
 * A hub connection that hooks its own virtual StateChanged method to the base event, so a
 * subclass's override is what reacts to state changes.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using System.Windows.Forms;

namespace CLIWrapper
{
    public class MyHubConnection : HubConnection
    {
        public MyHubConnection(string url) : base(url)
        {
            base.StateChanged += StateChanged;
        }

        public virtual void StateChanged(StateChange obj)
        {
            var newState = obj.NewState.ToString();
        }

    }
}
