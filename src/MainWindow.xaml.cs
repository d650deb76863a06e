/*
 * Watches for a process by name once a second and, while it runs, pins it to CPU 0 at realtime
 * priority through kernel32 calls. Monitor_On starts the loop on a background task, and
 * Monitor_OFF cancels it and puts the process back on all logical CPUs at normal priority. The
 * loop, the reset method and the button handlers share aimpProcess, CountAIMPSet and the
 * cancellation source. Console output from the worker threads is marshalled to the UI thread
 * through Dispatcher.Invoke, which blocks the caller until it has run.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;

namespace Application_Lock_With_CPU_DotNet
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        // Windows APIのインポート
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr SetProcessAffinityMask(IntPtr hProcess, UIntPtr dwProcessAffinityMask);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetPriorityClass(IntPtr hProcess, uint dwPriorityClass);

        /// <summary>
        /// These are the Win32 priority-class values that SetPriorityClass expects.
        /// </summary>
        private const uint REALTIME_PRIORITY_CLASS = 0x00000100;
        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;

        /// <summary>
        /// Each call to Monitor_On replaces this source, so only the newest loop holds a live
        /// token.
        /// </summary>
        private CancellationTokenSource monitorCancellationTokenSource;
        /// <summary>
        /// Read by ResetAIMPProcessSettings to build the mask that lets the process use every CPU
        /// again.
        /// </summary>
        private int logicalCoreCount; // 論理CPU数
        /// <summary>
        /// Holds the first matching process found; the previous instance is disposed before it is
        /// replaced.
        /// </summary>
        private Process aimpProcess; // 監視対象のプロセス

        public MainWindow()
        {
            InitializeComponent();

            logicalCoreCount = Environment.ProcessorCount; // 初期化時に論理CPU数を取得
            Console.WriteLine($"Logical Core Count: {logicalCoreCount}");
        }

        public int CountAIMPSet = 0;

        // AIMP.exeを監視するメソッド
        private async Task MonitorAIMP(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                CountAIMPSet = 0;
                Process[] processes = Process.GetProcessesByName("AIMP");

                // Only index 0 is kept, so any other matches are disposed straight away to release
                // their handles.
                for (int i = 1; i < processes.Length; i++)
                    processes[i].Dispose();

                if (processes.Length > 0)
                {
                    aimpProcess?.Dispose();
                    aimpProcess = processes[0];

                    if (CountAIMPSet != 1)
                    {
                        SetAIMPProcessSettings(aimpProcess);
                        CountAIMPSet = 1;
                    }

                    // The await finishes only after the process exits, so the loop does not reach
                    // its cancellation check or the delay while the process is running.
                    await Task.Run(() =>
                    {
                        try
                        {
                            aimpProcess.WaitForExit(); // プロセスが終了するのを待機

                            this.Dispatcher.Invoke(() =>
                            {
                                Console.WriteLine("AIMP.exe has exited.");
                                CountAIMPSet = 0; // プロセス終了時にリセット
                            });
                        }
                        catch (InvalidOperationException ex)
                        {
                            this.Dispatcher.Invoke(() => Console.WriteLine("Exception: " + ex.Message));
                        }
                    });
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                        Console.WriteLine("Cannot find AIMP.exe."));
                    // The reset acts on the last stored process and returns early if it is null or
                    // has exited.
                    ResetAIMPProcessSettings();
                }

                // The delay receives the token, so cancelling it throws TaskCanceledException and
                // ends the loop instead of waiting out the second.
                await Task.Delay(1000, cancellationToken);
            }
        }

        // 指定プロセスのCPU割り当てとスケジューリング優先度を設定するメソッド
        private void SetAIMPProcessSettings(Process process)
        {
            try
            {
                // Process.Handle would fail on a process that has exited, so the check comes
                // before the native calls.
                if (process.HasExited)
                {
                    this.Dispatcher.Invoke(() => Console.WriteLine("Process has already exited."));
                    return;
                }

                // Only bit 0 is set, so the only allowed processor is CPU 0.
                UIntPtr affinityMask = new UIntPtr(0b0001); // CPU0にのみ割り当て
                // A nonzero return is read as success.
                bool affinitySuccess = SetProcessAffinityMask(process.Handle, affinityMask) != UIntPtr.Zero;
                bool prioritySuccess = SetPriorityClass(process.Handle, REALTIME_PRIORITY_CLASS);

                this.Dispatcher.Invoke(() =>
                {
                    Console.WriteLine(affinitySuccess
                        ? "Success Set CPU Affinity to CPU0."
                        : "Failed to Set CPU Affinity to CPU0.");
                    Console.WriteLine(prioritySuccess
                        ? "Success Set Realtime Priority."
                        : "Failed to Set Realtime Priority.");
                });
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() => Console.WriteLine("Exception: " + ex.Message));
            }
        }

        private void ResetAIMPProcessSettings()
        {
            if (aimpProcess == null || aimpProcess.HasExited)
                return;

            try
            {
                // Builds a mask with one bit per logical CPU, so 8 cores give (1 << 8) - 1 = 0xFF.
                // C# uses only the low 6 bits of a shift count on ulong, so 1UL << 64 would equal
                // 1 and give a mask of 0; that is why 64 or more cores take ulong.MaxValue.
                UIntPtr affinityMask = new UIntPtr(logicalCoreCount >= 64 ? ulong.MaxValue : (1UL << logicalCoreCount) - 1); // 全論理CPUを有効化
                bool resetSuccess = SetProcessAffinityMask(aimpProcess.Handle, affinityMask) != UIntPtr.Zero;
                bool priorityResetSuccess = SetPriorityClass(aimpProcess.Handle, NORMAL_PRIORITY_CLASS);

                this.Dispatcher.Invoke(() =>
                {
                    Console.WriteLine(resetSuccess
                        ? "Success Recovery CPU Affinity."
                        : "Failed to Recovery CPU Affinity.");
                    Console.WriteLine(priorityResetSuccess
                        ? "Success Recovery Normal Priority."
                        : "Failed to Recovery Normal Priority.");
                });
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() => Console.WriteLine("Exception: " + ex.Message));
            }
        }

        private void Monitor_On(object sender, RoutedEventArgs e)
        {
            // Cancels any loop that is already running so that two loops do not poll at the same
            // time.
            monitorCancellationTokenSource?.Cancel();
            monitorCancellationTokenSource = new CancellationTokenSource();
            Task.Run(() => MonitorAIMP(monitorCancellationTokenSource.Token));
        }

        private void Monitor_OFF(object sender, RoutedEventArgs e)
        {
            monitorCancellationTokenSource?.Cancel();
            // This runs right after cancelling, so the reset can happen while the old loop is
            // still waiting on the process.
            ResetAIMPProcessSettings();
        }
    }
}
