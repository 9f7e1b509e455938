/*
 * Wraps a SignalR hub client in a shared static instance. RunAsync builds a fresh connection with
 * a proxy to the "cochub" hub and routes the hub's "BroadcastMessage" calls through ShowHubMessage
 * to the delegate in m_showHubMessage, then starts the connection. MessageToServer and Disconnect
 * act on whatever the latest RunAsync left in the fields. The constructor registers Disconnect
 * with ModuleUninitializer, so it runs at domain unload or process exit.
 */
using System;
using Newtonsoft.Json;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using System.Windows.Forms;
using CLIWrapper;
using System.Timers;

namespace CLIWrapper
{
    public delegate void ShowHubMessageDelegate(string data);

    public partial class SignalRClient
    {
        public HubConnection m_hubConnection = null;
        public IHubProxy m_hubProxy = null;
        public string m_url;
        public ShowHubMessageDelegate m_showHubMessage = null;

        /// <summary>
        /// Hub method names filled in by the constructor, usable as the commande argument of
        /// MessageToServer.
        /// </summary>
        public string ENVOI_MESSAGE_A_TOUS_LES_AUTRES;
        public string ENVOI_MESSAGE_A_IDENTIFIANT;
        public string RENVOI_MON_ID_SIGNALR;
        public string REJOINT_GROUPE;
        public string QUITTE_GROUPE;
        public string ENVOI_MESSAGE_GROUPE;
        public string ENVOI_MESSAGE_GROUPE_SAUF;
        public string LISTE_UTILISATEURS_GROUPE;


        public string shortLic;

        public static SignalRClient SignalRClient_Instance = new SignalRClient("http://manager.sample-host.example/cocmanager/");

        public SignalRClient(string baseUrl)
        {
            m_url = baseUrl;
            ModuleUninitializer._ModuleUninitializer.AddHandler(delegate { Disconnect(); });

            ENVOI_MESSAGE_A_TOUS_LES_AUTRES = "SendMessageToOthers";
            ENVOI_MESSAGE_A_IDENTIFIANT = "SendMessageToSpecificClient";
            RENVOI_MON_ID_SIGNALR = "GetGuid";
            REJOINT_GROUPE = "JoinGroup";
            QUITTE_GROUPE = "LeaveGroup";
            ENVOI_MESSAGE_GROUPE = "SendMessageToGroup";
            ENVOI_MESSAGE_GROUPE_SAUF = "SendMessageToPartialGroup";
            LISTE_UTILISATEURS_GROUPE = "GetGroupConnectedUsers";
        }

        /// <summary>
        /// Takes effect only at the next RunAsync, which reads m_url when it builds the connection.
        /// </summary>
        public void SetURLBase(string baseUrl)
        {
            m_url = baseUrl;
        }

        /// <summary>
        /// The task from Invoke is not waited on, so this returns before the server replies. Only
        /// exceptions thrown at once, such as the one from a null proxy before RunAsync, are caught
        /// and dropped.
        /// </summary>
        public void MessageToServer(string commande, string[] message)
        {
            try
            {
                m_hubProxy.Invoke(commande, message);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Before RunAsync the connection is null; the resulting exception is caught, so a shutdown
        /// without a connection does nothing.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                m_hubConnection.Stop();
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Hands each string that the hub broadcasts to the caller's delegate, if one is set.
        /// </summary>
        private void ShowHubMessage(string data)
        {
            if (m_showHubMessage != null)
            {
                m_showHubMessage(data);
            }
        }

        /// <summary>
        /// Every call builds a new connection and proxy, replacing the previous ones without
        /// stopping them. Returns false, without throwing, when the connection did not start.
        /// </summary>
        public bool RunAsync()
        {
            try
            {

                m_hubConnection = new HubConnection(m_url);
                m_hubProxy = m_hubConnection.CreateHubProxy("cochub");
                // Proxies and their handlers have to be set up before Start, so this order
                // matters.
                m_hubProxy.On<string>("BroadcastMessage", ShowHubMessage);

                // Blocks the calling thread until the connection starts; a failure ends the method
                // with false.
                m_hubConnection.Start().Wait();
                // Uses the literal rather than RENVOI_MON_ID_SIGNALR, so changing that field
                // leaves this call unchanged.
                MessageToServer("GetGuid", new string[] { "" });
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

    }
}
