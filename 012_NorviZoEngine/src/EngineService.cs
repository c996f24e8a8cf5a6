/*
 * Runs the engine loop either under the service host or, with --console, in the foreground until
 * Ctrl+C. Both paths share the _stop event: the console handler or OnStop sets it, and Loop checks
 * it only between passes. Loop opens HostBootstrap, registers the cloud module, runs a pass at
 * once, then waits ten seconds between passes. A stop request therefore takes effect once the
 * current pass finishes.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using NorviZo.Cloud;
using NorviZo.Core;
using NorviZo.Core.Backup;
using NorviZo.Core.Data;
using NorviZo.Core.Runtime;
using NorviZo.Core.Store;
using NorviZo.Media;
using NorviZo.Mssql;
using NorviZo.MySql;

namespace NorviZo.Engine
{
    /// <summary>
    /// The engine: runs the due tasks of every kind and the daily purge every few seconds, as the
    /// Windows service or, with --console, in the foreground.
    /// </summary>
    public sealed class EngineService : ServiceBase
    {
        private const int PassSeconds = 10;
        /// <summary>
        /// Set by Ctrl+C or OnStop; the wait in Loop returns true as soon as it is set.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _worker;

        public EngineService()
        {
            ServiceName = AppPaths.ServiceName;
        }

        public static void Main(string[] args)
        {
            var engine = new EngineService();
            if (Array.IndexOf(args, "--console") < 0)
            {
                Run(engine);
                return;
            }
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process alive so Loop can finish its pass and dispose the
                // bootstrap.
                e.Cancel = true;
                engine._stop.Set();
            };
            Console.WriteLine(AppPaths.ServiceDisplayName + " 已启动，Ctrl+C 停止。");
            engine.Loop();
        }

        protected override void OnStart(string[] args)
        {
            _worker = new Thread(Loop) { IsBackground = true };
            _worker.Start();
        }

        protected override void OnStop()
        {
            _stop.Set();
            // The join is bounded to two minutes; after that the background thread ends with the
            // process.
            if (_worker != null) _worker.Join(TimeSpan.FromMinutes(2));
        }

        private void Loop()
        {
            using (var boot = new HostBootstrap())
            {
                CloudModule.Register();
                do
                {
                    Pass(boot.Db);
                }
                while (!_stop.WaitOne(TimeSpan.FromSeconds(PassSeconds)));
            }
        }

        /// <summary>One pass: each kind's due tasks, then the purge; one kind's failure is logged and the rest go on.</summary>
        public static void Pass(SqliteDb db)
        {
            // Task kinds run before the purge, each wrapped in Step, so a throw in one kind is
            // logged and the next still runs.
            Step(db, "file", () => FileBackupRunner.ExecuteDue(db));
            Step(db, "mssql", () => MssqlRunner.ExecuteDue(db));
            Step(db, "mysql", () => MysqlRunner.ExecuteDue(db));
            Step(db, "media", () => MediaRunner.ExecuteDue(db));
            Step(db, "purge", () => PurgeRunner.ExecuteDue(db));
        }

        private static void Step(SqliteDb db, string kind, Action run)
        {
            try
            {
                run();
            }
            catch (Exception ex)
            {
                // Only the root exception message is logged, under the failing kind with source
                // "auto".
                LogStore.Add(db, kind, "auto", "error", "引擎", "引擎执行出错：" + ExceptionText.RootMessage(ex));
            }
        }
    }
}
