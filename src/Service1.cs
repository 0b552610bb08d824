/*
 * Hosts a SignalR hub inside a Windows service so browser clients can drive a PC-POS card
 * terminal. Main hands SSP1126Service1 to the service control manager, and OnStart reads HostUrl
 * and starts an OWIN web app whose Startup serves SignalR under /signalr with CORS open to all
 * origins. Each connection first calls Initial to create and register a PcPosFactory under its
 * connection id. Later hub calls look that factory up by Context.ConnectionId and forward to it,
 * and terminal events return to the caller as GetSystemResponse, GetCardSwiped and
 * GetTransactionResponse. All logging goes through the lazily configured log4net file logger in
 * LogHelper.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.ServiceProcess;
using System.Timers;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Cors;
using Owin;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;
using System.Reflection;

namespace SSP1126SignalRWindowsService
{
    static class Program
    {
        /// <summary>
        /// Blocks in ServiceBase.Run until the service stops, so the process has to be started by
        /// the service control manager rather than run as a console app.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new SSP1126Service1() };
            ServiceBase.Run(ServicesToRun);
        }
    }


    /// <summary>
    /// The service does all its work in OnStart; InitializeComponent only creates the container and
    /// sets ServiceName to "Service1".
    /// </summary>
    public class SSP1126Service1 : ServiceBase
    {
        /// <summary>
        /// Cached logger built on the first read of LogHelper; it is static, so every hub instance
        /// shares it.
        /// </summary>
        private static log4net.ILog _logger;
        /// <summary>
        /// Read once when the type is initialized, so changing Common.LogPath afterwards does not
        /// move the log file.
        /// </summary>
        private static String _ConfigPathValue = Common.LogPath;

        /// <summary>
        /// On first read it removes every appender from the root logger and installs one file
        /// appender, so any log4net configuration from the config file is replaced. MinimalLock
        /// opens the file only while writing. Later reads return the cached logger, and the setter
        /// replaces it but rejects null.
        /// </summary>
        private static log4net.ILog LogHelper
        {
            get
            {
                if (_logger == null)
                {
                    Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                    hierarchy.Root.RemoveAllAppenders();

                    FileAppender oFileAppender = new FileAppender();
                    oFileAppender.AppendToFile = true;
                    oFileAppender.LockingModel = new FileAppender.MinimalLock();
                    oFileAppender.File = _ConfigPathValue;

                    PatternLayout oPatternLayout = new PatternLayout();
                    oPatternLayout.ConversionPattern = "%d [%2%t] %-5p [%-10c]   %m%n%n";
                    oPatternLayout.ActivateOptions();

                    oFileAppender.Layout = oPatternLayout;
                    // ActivateOptions must run after File and Layout are set, because log4net
                    // applies these settings only on activation.
                    oFileAppender.ActivateOptions();

                    log4net.Config.BasicConfigurator.Configure(oFileAppender);

                    // The declaring type here is SSP1126Service1, so every entry, including those
                    // from the hub, carries that logger name in the %c column.
                    _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                    return _logger;

                }
                return _logger;
            }
            set { if (value == null) throw new ArgumentNullException("value"); _logger = value; }
        }

        private System.ComponentModel.IContainer components = null;

        public SSP1126Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // A missing HostUrl setting makes Trim throw here, and that lands in the catch
                // below like any failure of WebApp.Start.
                string url = ConfigurationSettings.AppSettings["HostUrl"].Trim();

                // The IDisposable returned by WebApp.Start is not kept, so the web app runs until
                // the process exits, and OnStop does nothing to end it.
                WebApp.Start<Startup>(url);

                LogHelper.Info("Service Started on " + url);
            }
            catch (Exception e)
            {
                // The null-conditional keeps this logging path from throwing again when HostUrl is
                // absent; the url then prints as empty.
                string url = ConfigurationSettings.AppSettings["HostUrl"]?.Trim();
                LogHelper.Info("Service Stopped on " + url + "\n" + e.Message);
                // Rethrowing makes the service control manager see the start as failed, instead of
                // reporting a running service with no listener.
                throw;
            }
        }

        protected override void OnStop()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion

        internal class Startup
        {
            /// <summary>
            /// WebApp.Start calls this by convention. Only requests under /signalr reach the
            /// SignalR pipeline, and nothing else is mapped.
            /// </summary>
            public void Configuration(IAppBuilder app)
            {
                app.Map("/signalr", map =>
                {
                    // Setup the CORS middleware to run before SignalR.
                    // By default this will allow all origins.
                    map.UseCors(CorsOptions.AllowAll);
                    var hubConfiguration = new HubConfiguration();
                    // Run the SignalR pipeline. We're not using MapSignalR
                    // since this branch already runs under the "/signalr"
                    // path.
                    map.RunSignalR(hubConfiguration);
                });
            }
        }

        /// <summary>
        /// Clients must use the hub name SSP1126HUB, not the class name, when they create their
        /// proxy.
        /// </summary>
        [HubName("SSP1126HUB")]
        public class SSPHUB : Hub
        {
            /// <summary>
            /// Factories are stored in, and looked up from, this handler by connection id rather
            /// than kept on the hub instance.
            /// </summary>
            SSPFactoryHandler _SSPFactoryHandler = SSPFactoryHandler.GetInstance();

            /// <summary>
            /// Filled from the PosIP setting the first time Initial gets an empty IP on this hub
            /// instance, and reused after that.
            /// </summary>
            string defaultIp = string.Empty;

            public SSPHUB()
            {
                // Hands _Timer_Elapsed to SSPTimerHandler.GetInstance; this is the only place
                // Monitoring is wired to a timer.
                SSPTimerHandler.GetInstance(_Timer_Elapsed);
            }

            private void _Timer_Elapsed(Object sender, ElapsedEventArgs e)
            {
                Monitoring();
            }

            /// <summary>
            /// Clears the console, then asks the factory handler and the session handler to report
            /// their state.
            /// </summary>
            private void Monitoring()
            {
                Console.Clear();
                _SSPFactoryHandler.GetState();
                SSPSessionHandler.GetInstance().GetState();

            }



            /// <summary>
            /// Starts a transaction for the calling connection. A factory already registered for
            /// this connection is removed first, so a repeated Initial restarts the transaction
            /// instead of stacking a second one. MediaType "0" binds to the COM port and "1" to the
            /// IP; any other value skips both and registers the factory under an empty id. The
            /// caller gets GetSystemResponse "0" when accepted, or "1" when the port is locked or
            /// AddFactory refuses.
            /// </summary>
            [HubMethodName("Initial")]
            public void fnTransactionMediaInitialization(string MediaType, string IP, string COM, string AccountType, string Language,
                string Timeout)
            {
                LogHelper.Info(string.Format("1:Start transaction {0},{1},{2},{3},{4},{5}", MediaType, IP, COM, AccountType, Language, Timeout));
                IClientProxy caller = Clients.Caller;
                string connectionID = Context.ConnectionId;

                if (_SSPFactoryHandler.ExistFactory(connectionID))
                {
                    LogHelper.Info("2:Remove Factory");
                    _SSPFactoryHandler.RemoveFactory(connectionID);
                }
                PcPosFactory _PcPosFactory = new PcPosFactory();
                int _Language;
                // A non-numeric Language leaves _Language at 0, so for example "fa" becomes
                // (ResponseLanguage)0; Timeout is parsed the same way.
                int.TryParse(Language, out _Language);


                int _Timeout;
                int.TryParse(Timeout, out _Timeout);

                string id = string.Empty;

                if (MediaType == "0")
                {
                    // When IsPortLocked reports the COM name as busy, the request is refused with
                    // "1" before the factory is bound to the port.
                    if (_SSPFactoryHandler.IsPortLocked(COM))
                    {
                        caller.Invoke("GetSystemResponse", "1");
                        LogHelper.Error("3:COM Locked");
                        return;
                    }

                    _PcPosFactory.SetCom(COM);
                    id = COM;
                }
                else if (MediaType == "1")
                {
                    // An empty IP falls back to the trimmed PosIP setting, which is cached in
                    // defaultIp.
                    if (IP.Length == 0)
                    {
                        if (defaultIp == string.Empty)
                        {
                            defaultIp = ConfigurationSettings.AppSettings["PosIP"].Trim();
                        }
                        IP = defaultIp;
                    }
                    if (_SSPFactoryHandler.IsPortLocked(IP))
                    {
                        caller.Invoke("GetSystemResponse", "1");
                        LogHelper.Error("4:Port Locked");
                        return;
                    }

                    _PcPosFactory.SetLan(IP);
                    id = IP;
                }
                else
                {

                }
                // The handlers are attached before Initialization, so events raised from then on
                // reach them.
                _PcPosFactory.CardSwiped += _PcPosFactory_CardSwiped;
                _PcPosFactory.PosResultReceived += _PcPosFactory_PosResultReceived;
                _PcPosFactory.Initialization((ResponseLanguage)_Language, _Timeout, AsyncType.ASYNC);
                // AddFactory receives the factory by ref, together with the connection id and the
                // port id. Only on success does the handler keep the factory; otherwise it is
                // disposed here and the caller gets "1".
                if (_SSPFactoryHandler.AddFactory(connectionID, id, ref _PcPosFactory))
                {
                    caller.Invoke("GetSystemResponse", "0");
                    LogHelper.Info("5:Transaction Accept");
                }
                else
                {
                    _PcPosFactory.Dispose();
                    caller.Invoke("GetSystemResponse", "1");
                    LogHelper.Error("6:Transaction Reject");
                }
            }

            /// <summary>
            /// Ends the transaction: the factory is removed from the handler before the six result
            /// fields are sent to the caller as GetTransactionResponse. Any later Request, Bill or
            /// amount call therefore needs a new Initial first.
            /// </summary>
            private void _PcPosFactory_PosResultReceived(SSP1126.PcPos.Infrastructure.PosResult posResult)
            {
                LogHelper.Info(string.Format("Result Recieved {0},{1},{2},{3},{4},{5}", posResult.TerminalId,
                            posResult.ResponseCode,
                            posResult.SerialId,
                            posResult.RRN,
                            posResult.ResponseDescription,
                            posResult.TxnDate))
                            ;
                _SSPFactoryHandler.RemoveFactory(Context.ConnectionId);
                IClientProxy caller = Clients.Caller;

                caller.Invoke("GetTransactionResponse", posResult.TerminalId,
                            posResult.ResponseCode,
                            posResult.SerialId,
                            posResult.RRN,
                            posResult.ResponseDescription,
                            posResult.TxnDate
                            );
            }

            /// <summary>
            /// Unlike a result, a card swipe leaves the factory registered so the transaction can
            /// go on. The caller gets the terminal id, card hash, mask and purchase types.
            /// </summary>
            private void _PcPosFactory_CardSwiped(SSP1126.PcPos.Infrastructure.PosResult posResult)
            {
                LogHelper.Info(string.Format("CardSwiped {0},{1},{2},{3}", posResult.TerminalId,
                            posResult.CardNumberHash_Sha1,
                            posResult.CardNumberMask,
                            posResult.PurchaseTypes
                            )
                            );
                IClientProxy caller = Clients.Caller;

                caller.Invoke("GetCardSwiped", posResult.TerminalId,
                            posResult.CardNumberHash_Sha1,
                            posResult.CardNumberMask,
                            posResult.PurchaseTypes
                            );
            }

            /// <summary>
            /// requestCode "1" asks for a bill, "2" for an MCI bill and "3" starts a POS-initiated
            /// purchase; any other code is ignored without a reply. This relies on Initial having
            /// registered a factory for the connection.
            /// </summary>
            [HubMethodName("Request")]
            public void fnSendRequest(string requestCode)
            {
                LogHelper.Info(string.Format("Get Request {0}", requestCode));
                PcPosFactory _PcPosFactory = _SSPFactoryHandler.GetFactory(Context.ConnectionId);
                switch (requestCode)
                {
                    case "1":
                        _PcPosFactory.BillRequest();
                        break;
                    case "2":
                        _PcPosFactory.MCIBillRequest();
                        break;
                    case "3":
                        _PcPosFactory.PosStarterPurchaseInit();
                        break;
                    default:
                        break;
                }

            }

            [HubMethodName("Bill")]
            public void fnSendBill(string billId, string paymentId, string additionalData, string referenceData)
            {
                LogHelper.Info(string.Format("Send Bill {0},{1},{2},{3}", billId, paymentId, additionalData,
                    referenceData));
                PcPosFactory _PcPosFactory = _SSPFactoryHandler.GetFactory(Context.ConnectionId);
                _PcPosFactory.BillPayment(
                    billId,
                    paymentId,
                    additionalData,
                    referenceData
                    );
            }

            /// <summary>
            /// BillType is parsed as an int, or 0 when it cannot be parsed, and cast to
            /// PhoneBillType before the inquiry goes to the connection's factory.
            /// </summary>
            [HubMethodName("MciInquery")]
            public void fnGetMciBillInquery(string MciNumber, string BillType)
            {
                LogHelper.Info(string.Format("MCI Inquery {0},{1}", MciNumber, BillType));
                int _PhoneBillType;
                int.TryParse(BillType, out _PhoneBillType);
                PcPosFactory _PcPosFactory = _SSPFactoryHandler.GetFactory(Context.ConnectionId);
                _PcPosFactory.MCIBillInquery(
                    MciNumber,
                    (PhoneBillType)_PhoneBillType
                    );
            }

            [HubMethodName("MciBill")]
            public void fnSendMciBill(string MciNumber, string BillType, string additionalData, string referenceData)
            {
                LogHelper.Info(string.Format("MCI Bill {0},{1},{2},{3}", MciNumber, BillType, additionalData,
                    referenceData));
                int _PhoneBillType;
                int.TryParse(BillType, out _PhoneBillType);
                PcPosFactory _PcPosFactory = _SSPFactoryHandler.GetFactory(Context.ConnectionId);
                _PcPosFactory.MCIBillPayment(
                    MciNumber,
                    (PhoneBillType)_PhoneBillType,
                    additionalData,
                    referenceData
                    );
            }

            /// <summary>
            /// PC-started purchase; PurchaseID and TerminalID are optional and default to null.
            /// </summary>
            [HubMethodName("SendAmount1Step")]
            public void fnSendAmountPCStart(string mainAmount, string amounts, string additionalData, string referenceData, string PurchaseID = null, string TerminalID = null)
            {
                LogHelper.Info(string.Format("Send Amount(PC Start) {0},{1},{2},{3},{4},{5}", mainAmount, amounts, additionalData,
                    referenceData, TerminalID, PurchaseID));
                PcPosFactory _PcPosFactory = _SSPFactoryHandler.GetFactory(Context.ConnectionId);
                // The factory receives TerminalID before PurchaseID, the reverse of this method's
                // parameter order.
                _PcPosFactory.PcStarterPurchase(
                    mainAmount,
                    amounts,
                    additionalData,
                    referenceData
                    ,
                    TerminalID,
                    PurchaseID
                    );
            }

            /// <summary>
            /// POS-started purchase. purchaseType is parsed to an int, or 0 when it cannot be
            /// parsed, and the ids are passed in the same order as in SendAmount1Step.
            /// </summary>
            [HubMethodName("SendAmount2Step")]
            public void fnSendAmountPOSStart(string mainAmount, string amounts, string additionalData, string referenceData, string purchaseType, string PurchaseID = null, string TerminalID = null)
            {
                LogHelper.Info(string.Format("Send Amount(POS Start) {0},{1},{2},{3},{4},{5}", mainAmount, amounts, additionalData,
                    referenceData, TerminalID, PurchaseID));
                int _PurchaseType;
                int.TryParse(purchaseType, out _PurchaseType);
                PcPosFactory _PcPosFactory = _SSPFactoryHandler.GetFactory(Context.ConnectionId);
                _PcPosFactory.PosStarterPurchase(
                    mainAmount,
                    amounts,
                    additionalData,
                    referenceData,
                    _PurchaseType

                    , TerminalID,
                    PurchaseID
                    );
            }

            /// <summary>
            /// Drops the connection's factory without notifying the caller, so a new Initial is
            /// needed before any further request.
            /// </summary>
            [HubMethodName("Reset")]
            public void fnReset()
            {
                LogHelper.Info("Rest Connection");
                _SSPFactoryHandler.RemoveFactory(Context.ConnectionId);
            }

            /// <summary>
            /// Registers the connection with the session handler before the base handler runs.
            /// </summary>
            public override System.Threading.Tasks.Task OnConnected()
            {
                SSPSessionHandler.GetInstance().AddSession(Context.ConnectionId);
                return base.OnConnected();
            }

            public override System.Threading.Tasks.Task OnDisconnected(bool stopCalled)
            {
                // The factory is removed before the session, so a disconnect during a transaction
                // leaves no factory registered for the closed connection.
                _SSPFactoryHandler.RemoveFactory(Context.ConnectionId);
                SSPSessionHandler.GetInstance().RemoveSession(Context.ConnectionId);
                return base.OnDisconnected(stopCalled);
            }


        }

    }
}
