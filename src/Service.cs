/*
 * Runs as a Windows service that serializes plugin update work on one background consumer. Two
 * producers feed a shared static blocking queue. A one-shot timer posts a scheduled-check command
 * ten seconds after start and then once per configured interval, and AddUpdateRequest posts plugin
 * names received by the pipe listener. The consumer handles each item in order, running either the
 * scheduled check or a single plugin install, then a pass of the install queue. OnStart must run
 * before any of this; OnStop cancels the shared token, closes the queue and waits for the
 * consumer.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace WindowsService
{
    public class Service : ServiceBase
    {
        private System.Timers.Timer m_updateTimer;
        private System.Threading.Tasks.Task m_workerTask;
        private CancellationTokenSource m_cancellationTokenSource;
        /// <summary>
        /// Static so that AddUpdateRequest can reach it without a Service instance. OnStart
        /// replaces it after a stop, because a completed collection can't accept items again.
        /// </summary>
        private static BlockingCollection<string> m_workQueue = new BlockingCollection<string>();

        const string CMD_TIMER_CHECK = "SCHEDULED_CHECK";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer;

        #region public methods

        public Service()
        {
            // Settings are read here and again in OnStart, so a restart picks up changes to the
            // ini file.
            this.InitializeComponent();
            this.ServiceName = "JalnoZo";

            ReadSettings();
        }

        public void TestStartupAndStop(string[] args)
        {
            // 1. Service im Konsolen-Modus starten
            this.OnStart(null);

            // Ein Hinweis für den User, dass der Service läuft
            Console.WriteLine("=== DEBUG MODUS AKTIV ===");
            Console.WriteLine("Der Service läuft im Konsolenmodus.");
            Console.WriteLine("Drücke [ENTER], um den Service zu stoppen...");

            // Hält Konsole offen
            Console.ReadLine();

            // 2. Service stoppen
            this.OnStop();

            Console.WriteLine("Service wurde beendet. Drücke eine Taste zum Schließen des Fensters.");
            Console.ReadKey();
        }

        public void StartupForDebugging(string[] args)
        {
            this.OnStart(args);
        }

        public void ShutdownForDebugging()
        {
            this.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            string sException = string.Empty;
            try
            {
                LogHelper.Log("service start...");

                FileHelper.ClearTempFolder();

                ReadSettings();

                // OnStop completes the queue, so a start after a stop needs a new one.
                if (m_workQueue.IsAddingCompleted)
                {
                    m_workQueue = new BlockingCollection<string>();
                }

                // 1. DER WORKER TASK (Background Engine)
                m_cancellationTokenSource = new CancellationTokenSource();
                // The token goes both to the delegate and to Task.Run, so a cancel before the task
                // starts skips it entirely.
                m_workerTask = System.Threading.Tasks.Task.Run(() => ProcessQueue(m_cancellationTokenSource.Token), m_cancellationTokenSource.Token);

                // 2. DER TIMER
                m_updateTimer = new System.Timers.Timer();
                // With AutoReset off, each Elapsed fires once and OnTimer re-arms the timer, so
                // ticks can't overlap.
                m_updateTimer.AutoReset = false;
                m_updateTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimer);
                m_updateTimer.Interval = 10000; // First timer event is with 10 seconds
                m_updateTimer.Start();

                // 3. DER PIPE THREAD (Listener)
                StartPipeThread();

                LogHelper.Log("service started");
            }
            catch (Exception ex)
            {
                // Start errors are only logged; OnStart still returns normally, so the controller
                // sees the service as started.
                sException = ex.ToString();
                LogHelper.Log("Service.OnStart: " + sException);
            }
        }

        private void StartPipeThread()
        {
            // Wir starten das Pipe-Warten als eigenen Task im Hintergrund
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // If the pipe listener throws, it is restarted after two seconds, and the loop
                // ends only when the token is cancelled.
                while (!m_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        // Blockiert, bis ein Aufruf kommt
                        PipeThread.Run(m_cancellationTokenSource.Token).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Log("Pipe crashed: " + ex.ToString());
                        Thread.Sleep(2000); // Kurz warten falls Loop
                    }
                }
            });
        }

        protected override void OnStop()
        {
            try
            {
                LogHelper.Log("Service stopping...");

                // 1. Signale senden, um alle Schleifen (Worker & Pipe) zu beenden
                m_cancellationTokenSource?.Cancel();
                // After this, Add on the queue throws InvalidOperationException until the next
                // OnStart, and the consumer ends once the remaining items are handled.
                m_workQueue.CompleteAdding();

                // 2. Timer stoppen und freigeben
                m_updateTimer?.Stop();
                m_updateTimer?.Dispose();

                // 3. Warten, bis der Worker-Task wirklich fertig ist (bis zu 10 Sek.)
                if (m_workerTask != null && !m_workerTask.Wait(10000))
                {
                    LogHelper.Log("Worker task timed out during shutdown.");
                }

                // 4. Letzte Aufräumarbeiten
                m_cancellationTokenSource?.Dispose();

                LogHelper.Log("Service stopped.");
            }
            catch (Exception ex)
            {
                LogHelper.Log("Error in OnStop: " + ex.ToString());
            }
        }

        private void ProcessQueue(CancellationToken token)
        {
            try
            {
                // GetConsumingEnumerable blocks until an item arrives. It ends once the queue is
                // completed and empty, or throws OperationCanceledException when the token is
                // cancelled, which is caught below as a normal stop.
                foreach (string pluginName in m_workQueue.GetConsumingEnumerable(token))
                {
                    try
                    {
                        // Check auf den internen Timer-Befehl
                        if (pluginName == CMD_TIMER_CHECK)
                        {
                            LogHelper.Log("Executing scheduled update check.");
                            InstallHelper.CheckForUpdates();
                        }
                        else
                        {
                            // Standardfall: Plugin manuell update auslösen
                            LogHelper.Log("Executing plugin install for: " + pluginName);
                            InstallHelper.InstallPluginFromPipe(pluginName);
                        }

                        InstallQueue.ProcessQueue(token);
                    }
                    catch (Exception ex)
                    {
                        // A failure in one item is logged, and the consumer goes on with the next
                        // item.
                        LogHelper.Log($"Worker Error processing {pluginName}: " + ex.ToString());
                    }

                    if (token.IsCancellationRequested) break;
                }
            }
            catch (OperationCanceledException) { LogHelper.Log("Worker queue consumer was cancelled (normal shutdown)."); }
            catch (Exception ex) { LogHelper.Log("Unexpected error in worker loop: " + ex.ToString()); }
        }

        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread and only enqueues, so the check itself happens on the
            // worker, in order with pipe requests.
            m_workQueue.Add(CMD_TIMER_CHECK);

            // Wichtig: Timer neu starten, nachdem er ausgelöst wurde
            if (m_cancellationTokenSource != null && !m_cancellationTokenSource.IsCancellationRequested)
            {
                // Setze das Intervall für den NEXT Duration (in ms)
                this.m_updateTimer.Interval = Consts.iUpdateIntervalSeconds * 1000;
                // With AutoReset off, this Start schedules exactly one more tick; for example,
                // 3600 configured seconds give an interval of 3,600,000 ms.
                this.m_updateTimer.Start();
            }
        }

        public static void AddUpdateRequest(string sPluginName)
        {
            LogHelper.Log("Request received via Pipe for: " + sPluginName);
            // Callable from any thread; the items are handled in arrival order, mixed with the
            // timer checks.
            m_workQueue.Add(sPluginName);
        }

        private void ReadSettings()
        {
            string sException = string.Empty;
            try
            {
                // Any failure is swallowed, and the Consts values not yet read keep their previous
                // values.
                Consts.bLog = SettingsIniHelper.ReadLogIsActive();
                Consts.bLogErrors = SettingsIniHelper.ReadLogErrorsIsActive();
                Consts.iUpdateIntervalSeconds = SettingsIniHelper.ReadUpdateIntervalSeconds();
            }
            catch (Exception ex) { sException = ex.ToString(); }
        }

        #endregion

        #region private methods

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer = new System.Windows.Forms.Timer(this.components);

            this.timer.Interval = 60000;
        }

        #endregion
    }
}
