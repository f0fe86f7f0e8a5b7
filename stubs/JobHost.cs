// Stand-in for the shared framework's job host: the service base classes of the timed and the
// pooled jobs, the event log (written to the console), the tester window and the common settings.
#region Usings

using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Fenlalio.CommonLibrary.WindowsServicesBase.DebugableJob;
using Fenlalio.CommonLibrary.WindowsServicesBase.Reporting;

#endregion

namespace Fenlalio.CommonLibrary.WindowsServicesBase.Reporting
{
    public enum ReportType
    {
        Information,
        Warning,
        Error
    }
}

namespace Fenlalio.CommonLibrary.WindowsServicesBase.DebugableJob
{
    public interface IDebugableJob
    {
        void StartJob();

        void StopJob();
    }
}

namespace Fenlalio.CommonLibrary.WindowsServicesBase.Jobs
{
    /// <summary>
    /// Runs ExecuteInternal every PollingInterval milliseconds on one thread, from start to stop.
    /// </summary>
    public abstract class TimedSelfMonitoringJob : ServiceBase, IDebugableJob
    {
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private readonly List<Thread> workers = new List<Thread>();

        protected TimedSelfMonitoringJob()
        {
            ServiceName = JobName;
        }

        public string JobName
        {
            get { return GetType().Name; }
        }

        public virtual void StartJob()
        {
            StartWorkers(1, delegate
            {
                ExecuteInternal();
                return true;
            });
        }

        public void StopJob()
        {
            stopEvent.Set();
            foreach (Thread worker in workers)
            {
                worker.Join();
            }
            workers.Clear();
        }

        protected static int GetSetting(string name)
        {
            return int.Parse(ConfigurationManager.AppSettings[name]);
        }

        protected virtual void ExecuteInternal()
        {
        }

        /// <summary>
        /// Starts count threads that call work until the job stops, waiting PollingInterval after
        /// a call that returns true or throws.
        /// </summary>
        protected void StartWorkers(int count, Func<bool> work)
        {
            if (workers.Count > 0)
            {
                return;
            }
            stopEvent.Reset();
            int pollingInterval = GetSetting("PollingInterval");
            for (int i = 0; i < count; i++)
            {
                Thread worker = new Thread(delegate()
                {
                    bool wait;
                    do
                    {
                        try
                        {
                            wait = work();
                        }
                        catch (Exception exception)
                        {
                            WriteEventEntry(ReportType.Error, exception.Message, JobName);
                            wait = true;
                        }
                    }
                    while (!stopEvent.WaitOne(wait ? pollingInterval : 0));
                });
                worker.IsBackground = true;
                workers.Add(worker);
                worker.Start();
            }
        }

        protected override void OnStart(string[] args)
        {
            StartJob();
        }

        protected override void OnStop()
        {
            StopJob();
        }

        protected void WriteEventEntry(ReportType type, string message, string jobName)
        {
            Console.WriteLine(DateTime.Now.ToString("s") + " " + type + " " + jobName + ": " + message);
        }
    }

    /// <summary>
    /// Recovers once, then runs PoolSize workers that each claim BatchSize items and execute them.
    /// </summary>
    public abstract class SelfMonitoringPooledAgentJob<T> : TimedSelfMonitoringJob
    {
        protected string QueryName
        {
            get { return typeof(T).Name + "GetItemsToProcess"; }
        }

        public override void StartJob()
        {
            RecoverItems();
            int batchSize = GetSetting("BatchSize");
            StartWorkers(GetSetting("PoolSize"), delegate
            {
                IList<T> items = GetNextItems(batchSize);
                if (items == null || items.Count == 0)
                {
                    return true;
                }
                foreach (T item in items)
                {
                    try
                    {
                        ExecuteItem(item);
                    }
                    catch (Exception exception)
                    {
                        WriteEventEntry(ReportType.Error, exception.Message, JobName);
                    }
                }
                return false;
            });
        }

        protected Dictionary<string, object> GetParameters(int maximumNumberOfItems)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("MaximumNumberOfItems", maximumNumberOfItems);
            return parameters;
        }

        protected abstract void RecoverItems();

        protected abstract void ExecuteItem(T item);

        protected abstract IList<T> GetNextItems(int maximumNumberOfItems);
    }
}

namespace Fenlalio.CommonLibrary.WindowsServicesBase.Tester
{
    public class JobTester : Form
    {
        public JobTester(IDebugableJob job)
        {
            Text = job.GetType().Name;
            Button start = new Button { Text = "Start", Left = 10, Top = 10 };
            Button stop = new Button { Text = "Stop", Left = 100, Top = 10 };
            start.Click += delegate { job.StartJob(); };
            stop.Click += delegate { job.StopJob(); };
            FormClosing += delegate { job.StopJob(); };
            Controls.Add(start);
            Controls.Add(stop);
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    public static class CommonSettings
    {
        public static string ApplicationName
        {
            get { return ConfigurationManager.AppSettings["ApplicationName"]; }
        }

        public static string SystemUserCode
        {
            get { return ConfigurationManager.AppSettings["SystemUserCode"]; }
        }

        public static string SystemCompanyCode
        {
            get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; }
        }
    }
}
