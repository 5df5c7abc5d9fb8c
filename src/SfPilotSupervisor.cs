/*
 * Runs the SFPilot motor for the logged-on user and keeps it running. Run takes a named mutex so
 * only one supervisor runs per session, then blocks on RunAsync. RunAsync reads the key and
 * terminal path, checks the motor store on a timer, installs or switches motors, starts the motor
 * as a child process with the key on stdin, and restarts it with backoff after a retryable exit. A
 * named manual-reset event cancels one token that every wait in the loop watches, and each state
 * change is written to the status file. The static helpers let other processes check the mutex,
 * signal the event, wait for the stop and start a detached supervisor.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PelraRix;

// The user-mode SFPilot service, launched at logon as
// `DormeDor.exe --sfpilot-motor`: keep the one mutex instance, fetch the
// motor the account may run, start it, restart it when it stops or a new
// motor is published, and end when asked to. SFShuttle only asks it to stop
// (named event) or restart (after an UPDATE replaced the exe) and shows what
// the supervisor wrote in its status file.
internal sealed class SfPilotSupervisor
{
    internal const string Argument = "--sfpilot-motor";
    internal const string MutexName = @"Local\DormeDor.SFPilot.Motor";
    internal const string StopEventName = @"Local\DormeDor.SFPilot.Stop";
    /// <summary>
    /// Copied into the child's environment by StartMotor. It sets each listed numeric library to
    /// one thread, overriding any inherited value.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> MotorEnvironment =
        new Dictionary<string, string>
        {
            ["OPENBLAS_NUM_THREADS"] = "1",
            ["OMP_NUM_THREADS"] = "1",
        };

    private readonly SfPilotSupervisorOptions options;
    private SfPilotPaths Paths => options.Paths;

    internal SfPilotSupervisor(SfPilotSupervisorOptions options)
    {
        this.options = options;
    }

    internal static int RunHeadless()
    {
        // The paths are resolved before the try so that the catch can still write an error status
        // to the same folder.
        var paths = SfPilotPaths.Default;
        try
        {
            return new SfPilotSupervisor(new SfPilotSupervisorOptions { Paths = paths }).Run();
        }
        catch (Exception error)
        {
            // Only exceptions that Run does not handle reach this point, for example those that
            // IsExpected does not list in CheckAsync. GetResult rethrows them unwrapped, so the
            // status shows the real exception type.
            SfPilotStatus.Write(paths, "error", null, error.GetType().Name + ": " + error.Message, null);
            return 1;
        }
    }

    internal int Run()
    {
        // The mutex name comes from the options rather than the constant, so IsRunning and
        // StopAndWait must be given the same name to see this instance.
        using var instance = new Mutex(false, options.MutexName);
        bool owner;
        // An AbandonedMutexException still gives ownership to this thread, so a supervisor that
        // died without releasing the mutex does not block the next one.
        try { owner = instance.WaitOne(TimeSpan.FromSeconds(2)); }
        catch (AbandonedMutexException) { owner = true; }
        if (!owner) return 0; // another supervisor answers

        try
        {
            // A manual-reset event stays set until it is reset. Resetting it here clears a Set
            // from an earlier stop request, which would otherwise end this run at once.
            using var stop = new EventWaitHandle(false, EventResetMode.ManualReset, options.StopEventName);
            stop.Reset();
            // The loop runs on the thread pool, but this thread blocks until it returns.
            // ReleaseMutex in the finally therefore runs on the thread that acquired the mutex,
            // which a Mutex requires.
            return Task.Run(() => RunAsync(stop)).GetAwaiter().GetResult();
        }
        finally
        {
            instance.ReleaseMutex();
        }
    }

    private void Status(string state, string? version, string message, int? pid)
        => SfPilotStatus.Write(Paths, state, version, message, pid);

    private async Task<int> RunAsync(EventWaitHandle stop)
    {
        Directory.CreateDirectory(Paths.Base);
        Directory.CreateDirectory(Paths.State);
        using var log = new SfPilotLog(Paths.Log, 5 * 1024 * 1024);

        log.Info("supervisor " + UpdateService.VersionVisible + " started (pid " + Environment.ProcessId + ")");
        // The key is read once per run. A key deleted later is not re-read, because the paths that
        // delete it also return.
        var key = SfPilotKey.Read(Paths.KeyFile);
        if (key == null)
        {
            log.Info("no motor key: this PC must be paired again");
            Status("login", null, L.T("Vincula este PC de nuevo desde SFShuttle (boton SFPilot).", "Pair this PC again from SFShuttle (SFPilot button)."), null);
            return 0;
        }
        log.Protect(key);

        var settings = SfPilotSettings.Read(Paths);
        if (!SfPilotSettings.ValidTerminal(settings.TerminalPath))
        {
            log.Info("no valid terminal64.exe in settings.json");
            Status("error", null, L.T("Elige en SFShuttle el MT5 del que SFPilot lee los precios (Opciones > Cambiar MT5).", "Choose in SFShuttle the MT5 that SFPilot reads prices from (Options > Change MT5)."), null);
            return 0;
        }
        var terminal = settings.TerminalPath!;
        // The runner id is obtained once and passed unchanged to every motor start in this run.
        var runnerId = SfPilotRunnerId.GetOrCreate(Paths);

        using var store = new SfPilotMotorStore(Paths, options.Handler, options.PublicKey);
        // Runs before the first Current() call, so leftovers from an earlier run are cleared
        // before the installed motor is chosen.
        store.CleanupLeftovers();

        using var stopCts = new CancellationTokenSource();
        // The callback runs once, because executeOnlyOnce is true. It only cancels stopCts.
        // ObjectDisposedException is ignored because the callback can still fire after the finally
        // has unregistered it and the using has disposed the source.
        var registration = ThreadPool.RegisterWaitForSingleObject(
            stop, (_, _) =>
            {
                try { stopCts.Cancel(); }
                catch (ObjectDisposedException) { }
            }, null, Timeout.Infinite, true);
        // The continuation turns the cancelled delay into a task that completes normally. It can
        // then be passed to Task.WhenAny as a stop signal without raising a TaskCanceledException.
        var ownerExit = Task.Delay(Timeout.Infinite, stopCts.Token)
            .ContinueWith(_ => { }, TaskScheduler.Default);

        RunningMotor? running = null;
        var current = store.Current();
        // Setting nextCheck to now makes the first pass of the loop fetch the manifest before any
        // motor starts.
        var nextCheck = DateTimeOffset.UtcNow; // check right away
        // Counts consecutive failed starts or unhealthy exits. Backoff uses it to set the wait
        // before the next start, and an installed motor resets it to zero.
        var failures = 0;
        var windowStart = DateTimeOffset.UtcNow;

        try
        {
            Status("starting", current?.Version, L.T("Arrancando SFPilot...", "Starting SFPilot..."), null);
            while (true)
            {
                // Tested at the top of every pass. Each wait below continues back here, so a stop
                // is handled in one place.
                if (stopCts.IsCancellationRequested)
                {
                    await StopMotorAsync(running, log);
                    running = null;
                    log.Info("stopped on request");
                    Status("stopped", current?.Version, L.T("SFPilot parado.", "SFPilot stopped."), null);
                    return 0;
                }

                if (DateTimeOffset.UtcNow >= nextCheck)
                {
                    // The next check is scheduled before the check runs. A slow download therefore
                    // does not push later checks further back.
                    nextCheck = DateTimeOffset.UtcNow + options.CheckInterval;
                    var outcome = await CheckAsync(store, key, current, running?.Id, log, stopCts.Token);
                    switch (outcome.Kind)
                    {
                        // Stopped only comes from a cancellation while stopCts is cancelled, so
                        // the next pass takes the stop branch.
                        case CheckKind.Stopped: continue; // the stop loop above wins
                        case CheckKind.Installed:
                            {
                                var previous = current;
                                if (running != null)
                                {
                                    log.Info("switching motor " + previous?.Version + " -> " + outcome.Motor!.Version);
                                    await StopMotorAsync(running, log);
                                    running = null;
                                }
                                current = outcome.Motor;
                                failures = 0;
                                // If the previous motor had a different version, that one is
                                // offered for removal. Otherwise, for example on the first install
                                // when current was null, the highest other installed version is
                                // chosen. If installed 1.2 and 1.4 remain beside current 1.5, then
                                // 1.4 is passed.
                                var removable = previous is { } old && old.Version != current.Version
                                    ? old.Version
                                    : store.Installed().Where(m => m.Version != current.Version)
                                        .OrderByDescending(m => Version.Parse(m.Version)).FirstOrDefault()?.Version;
                                store.Cleanup(current.Version, removable);
                                log.Info("motor " + current.Version + " ready");
                                break;
                            }
                        // The running == null guard means a 401 while a motor is running only
                        // reaches the default arm. The key is kept and the motor keeps running
                        // until it exits by itself.
                        case CheckKind.Login when running == null:
                            log.Info("motor key rejected (401): pair this PC again");
                            SfPilotKey.Delete(Paths.KeyFile);
                            Status("login", current?.Version, L.T("La clave de este PC ya no vale. Vuelve a vincularlo con el boton SFPilot.", "This PC's key is no longer valid. Pair it again with the SFPilot button."), null);
                            return 0;
                        // A 403 follows the same rule: it only ends the supervisor when no motor
                        // is running.
                        case CheckKind.Plan when running == null:
                            log.Info("plan without SFPilot (403)");
                            Status("plan", current?.Version, L.T("Tu plan no incluye SFPilot.", "Your plan does not include SFPilot."), null);
                            return 0;
                        default:
                            // CheckKind.UpToDate lands here too with the default arm:
                            // nothing to log, just keep running whatever is installed.
                            if (outcome.Kind != CheckKind.UpToDate)
                            {
                                log.Info("motor check: " + outcome.Kind + " " + outcome.Message);
                            }
                            // With no motor installed, only a transient failure is worth waiting
                            // for. Unavailable and Invalid end the run, because a later check
                            // would get the same manifest.
                            if (current == null)
                            {
                                if (outcome.Kind == CheckKind.Transient)
                                {
                                    // This replaces the normal CheckInterval scheduled above, so
                                    // an offline first install retries at the OfflineRetry pace.
                                    nextCheck = DateTimeOffset.UtcNow + options.OfflineRetry;
                                    Status("error", null, L.T("No se pudo descargar el motor (sin conexion). Reintento en un minuto.", "The motor could not be downloaded (no connection). Retrying in a minute."), null);
                                }
                                else
                                {
                                    Status("error", null, outcome.Kind == CheckKind.Unavailable
                                        ? L.T("El motor de SFPilot no esta disponible para tu cuenta todavia.", "The SFPilot motor is not available for your account yet.")
                                        : L.T("El motor descargado no supera la verificacion: ", "The downloaded motor failed verification: ") + outcome.Message, null);
                                    return 0;
                                }
                            }
                            break;
                    }
                    if (running != null)
                    {
                        // Written again after every check, because CheckAsync may have written
                        // "downloading" while the motor kept running.
                        Status("running", current?.Version,
                            RunningMessage(current), running.Id);
                    }
                    continue; // a stop requested meanwhile leaves at once
                }
                else if (current == null)
                {
                    // Positive is needed here. A nextCheck already in the past gives a negative
                    // span, which Task.Delay rejects.
                    var nextAt = Positive(nextCheck - DateTimeOffset.UtcNow);
                    await Task.WhenAny(Task.Delay(nextAt), ownerExit);
                    continue; // the stop loop decides
                }

                if (running == null)
                {
                    if (failures > 0)
                    {
                        // failures is always at least one here, so Backoff never gets zero.
                        var delay = options.Backoff(failures);
                        Status("starting", current.Version, L.T("El motor se paro; reintento en ", "The motor stopped; retrying in ") + Math.Ceiling(delay.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s.", null);
                        await Task.WhenAny(Task.Delay(delay), ownerExit);
                        // After the backoff wait, a stop request must win over starting a new
                        // motor.
                        if (stopCts.IsCancellationRequested) continue;
                    }
                    try
                    {
                        // windowStart marks the start time. The run's length, taken at exit,
                        // decides whether failures is reset.
                        running = StartMotor(current, terminal, runnerId, key, log);
                        windowStart = DateTimeOffset.UtcNow;
                        log.Info("motor " + current.Version + " started (pid " + running.Id + ")");
                        Status("running", current.Version, RunningMessage(current), running.Id);
                    }
                    catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException)
                    {
                        log.Info("motor could not start: " + error.Message);
                        failures++;
                        // An incomplete motor that cannot start makes the next pass check at once.
                        // CheckAsync then reinstalls a manifest whose version matches but whose
                        // package is not complete.
                        if (!current.IsComplete) nextCheck = DateTimeOffset.UtcNow; // try another package
                        continue;
                    }
                }

                // Linked to the stop token so the recheck delay also ends on a stop. It is
                // cancelled after each wait so that the delay's timer does not keep running.
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(stopCts.Token);
                var exited = running.Exited;
                // The delay is clamped to zero. If the next check is already due, this wait
                // returns at once and the loop goes back to the check.
                var recheck = Task.Delay(Positive(nextCheck - DateTimeOffset.UtcNow), waitCts.Token);
                var first = await Task.WhenAny(exited, recheck, ownerExit);
                waitCts.Cancel();
                if (first != exited)
                {
                    continue; // stop, recheck or owner exit
                }

                // The exit can be seen before the motor's last output lines are read: the
                // parameterless WaitForExit waits for the redirected output to end. Bounded, as a
                // child the motor left behind may hold the pipe open until the job is disposed.
                var drained = running.Process;
                await Task.WhenAny(Task.Run(() => drained.WaitForExit()), Task.Delay(TimeSpan.FromSeconds(5)));
                var code = running.Process.ExitCode;
                // Time from the last successful start to the exit, as passed to NextFailures
                // below.
                var lived = DateTimeOffset.UtcNow - windowStart;
                // Disposing before the exit code is mapped releases the job and process handles on
                // every path, including the returns below.
                running.Dispose();
                running = null;
                var decision = SfPilotExit.Map(code);
                log.Info("motor exited with code " + code + " after " + (int)lived.TotalSeconds + " s");
                // A non-retry exit ends the supervisor. SfPilotExit.Map decides whether the key
                // file is deleted first, so pairing is required again.
                if (!decision.Retry)
                {
                    if (decision.DeleteKey) SfPilotKey.Delete(Paths.KeyFile);
                    Status(decision.State, current.Version, ExitMessage(decision.State), null);
                    return 0;
                }
                // Whether failures grows or resets depends on how long the motor ran compared with
                // options.HealthyRun.
                failures = SfPilotExit.NextFailures(failures, lived, options.HealthyRun);
            }
        }
        // Whatever way the loop ends, the motor must never keep running
        // without a supervisor: stop it on every exit path.
        finally
        {
            // Unregistered before the motor is stopped. The callback can only cancel a token, so
            // it does no harm if it fires during shutdown.
            registration.Unregister(null);
            // running is null after a normal exit or a stop, so this only kills a motor left
            // running by an exception or by a return from the check switch.
            await StopMotorAsync(running, log);
        }
    }

    /// <summary>
    /// Task.Delay treats minus one millisecond as an infinite wait and throws on any other negative
    /// span, so past deadlines are turned into zero.
    /// </summary>
    private static TimeSpan Positive(TimeSpan value) => value < TimeSpan.Zero ? TimeSpan.Zero : value;

    private static string RunningMessage(InstalledMotor? motor)
        => L.T("Motor ", "Motor ") + (motor?.Version ?? "?") + L.T(" en marcha.", " running.");

    /// <summary>
    /// Unknown exit states fall through and are shown unchanged as the message.
    /// </summary>
    private static string ExitMessage(string state) => state switch
    {
        "stopped" => L.T("El motor se paro normalmente.", "The motor stopped normally."),
        "plan" => L.T("Tu plan no incluye SFPilot.", "Your plan does not include SFPilot."),
        "login" => L.T("La clave de este PC ya no vale. Vuelve a vincularlo con el boton SFPilot.", "This PC's key is no longer valid. Pair it again with the SFPilot button."),
        "duplicate" => L.T("Ya hay otro motor SFPilot usando la carpeta de estado de este PC.", "Another SFPilot motor is already using this PC's state folder."),
        _ => state
    };

    /// <summary>
    /// UpToDate, Installed and Stopped come from CheckAsync directly. The others come from Classify
    /// or from a failed content match.
    /// </summary>
    private enum CheckKind { UpToDate, Installed, Login, Plan, Unavailable, Invalid, Transient, Stopped }
    private sealed record CheckOutcome(CheckKind Kind, InstalledMotor? Motor = null, string? Message = null);

    /// <summary>
    /// Returns an outcome rather than throwing for expected failures. Exceptions outside IsExpected
    /// leave the supervisor through Run's caller.
    /// </summary>
    private async Task<CheckOutcome> CheckAsync(
        SfPilotMotorStore store, string key, InstalledMotor? current, int? runningPid, SfPilotLog log, CancellationToken ct)
    {
        MotorManifest manifest;
        try
        {
            manifest = await store.FetchManifestAsync(key, ct);
        }
        catch (Exception error) when (IsExpected(error))
        {
            return Classify(error, ct);
        }

        // A matching version is not downloaded again unless the installed copy is incomplete. In
        // that case control falls through to InstallAsync.
        if (current != null && current.Version == manifest.Version)
        {
            // Matches compares the installed files with the manifest. The same version number with
            // different content is refused, and the old copy is not overwritten.
            if (!current.Matches(manifest)) // same version, different content: refuse
            {
                return new CheckOutcome(CheckKind.Invalid, null,
                    "motor " + manifest.Version + " was republished with different content");
            }
            if (current.IsComplete)
            {
                return new CheckOutcome(CheckKind.UpToDate);
            }
        }
        else
        {
            // Already downloaded earlier (FailOver back to an installed motor):
            // no re-download.
            var installed = store.Installed().FirstOrDefault(m => m.Version == manifest.Version && m.Matches(manifest));
            // Reusing an installed copy marks it current in the store, so Current() returns it on
            // the next run.
            if (installed != null)
            {
                store.MarkCurrent(installed.Version);
                return new CheckOutcome(CheckKind.Installed, installed);
            }
        }

        // runningPid keeps the running motor's process id in the status while a new motor
        // downloads beside it.
        Status("downloading", manifest.Version, L.T("Descargando el motor ", "Downloading motor ") + manifest.Version + "...", runningPid);
        try
        {
            // The store's progress lines go to the supervisor log.
            var motor = await store.InstallAsync(manifest, key, line => log.Info(line), ct);
            return new CheckOutcome(CheckKind.Installed, motor);
        }
        catch (Exception error) when (IsExpected(error))
        {
            return Classify(error, ct);
        }
    }

    private static bool IsExpected(Exception error) => error is
        SfPilotHttpException or InvalidDataException or HttpRequestException
        or IOException or UnauthorizedAccessException or OperationCanceledException
        or ArgumentException or JsonException;

    private static CheckOutcome Classify(Exception error, CancellationToken ct)
    {
        // The order of the arms matters. Only a cancellation caused by the stop token counts as
        // Stopped, so a timeout that raises OperationCanceledException falls to Transient. Any
        // HTTP status other than 401, 403 or 404, such as 500, is also Transient.
        return error switch
        {
            OperationCanceledException when ct.IsCancellationRequested => new CheckOutcome(CheckKind.Stopped),
            SfPilotHttpException { Status: 401 } => new CheckOutcome(CheckKind.Login, null, error.Message),
            SfPilotHttpException { Status: 403 } => new CheckOutcome(CheckKind.Plan, null, error.Message),
            SfPilotHttpException { Status: 404 } => new CheckOutcome(CheckKind.Unavailable, null, error.Message),
            SfPilotHttpException => new CheckOutcome(CheckKind.Transient, null, error.Message),
            InvalidDataException or ArgumentException or JsonException => new CheckOutcome(CheckKind.Invalid, null, error.Message),
            _ => new CheckOutcome(CheckKind.Transient, null, error.GetType().Name + ": " + error.Message),
        };
    }

    /// <summary>
    /// Builds the motor command line. -I runs Python in isolated mode, ignoring PYTHON environment
    /// variables and the user site folder, and -X utf8 turns on its UTF-8 mode. The key is not
    /// among these arguments.
    /// </summary>
    internal static (string FileName, List<string> Arguments) BuildCommand(
        InstalledMotor motor, SfPilotPaths paths, string terminal, string runnerId, string runnerName)
    {
        return (
            motor.PythonExe,
            [
                "-I",
                "-X",
                "utf8",
                motor.RunnerPy,
                "--user-mode",
                "--state-dir",
                paths.State,
                "--mt5-path",
                terminal,
                "--node",
                motor.NodeExe,
                "--resin",
                motor.ResinDir,
                "--runner-id",
                runnerId,
                "--runner-name",
                runnerName
            ]);
    }

    /// <summary>
    /// Keeps the motor process, its job object and a task that completes when the process exits.
    /// Dispose releases the job and the process.
    /// </summary>
    private sealed class RunningMotor : IDisposable
    {
        private readonly SfPilotJob job;

        public RunningMotor(Process process, SfPilotJob job)
        {
            this.job = job;
            Process = process;
            Id = process.Id;
            Exited = WhenExited(process);
        }

        internal Process Process { get; }
        internal int Id { get; }
        internal Task Exited { get; }

        private static Task WhenExited(Process process)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before HasExited is read. A process that exits between the
            // two is still caught, and TrySetResult makes the second signal harmless.
            process.Exited += (_, _) => done.TrySetResult();
            if (process.HasExited) done.TrySetResult();
            return done.Task;
        }

        public void Dispose()
        {
            job.Dispose();
            Process.Dispose();
        }
    }

    /// <summary>
    /// Returns a started motor with output forwarded to the log. Start failures propagate to the
    /// loop's catch, which counts them as failures.
    /// </summary>
    private RunningMotor StartMotor(InstalledMotor motor, string terminal, string runnerId, string key, SfPilotLog log)
    {
        // Tests can swap the whole command (a stand-in process); production
        // uses the motor's own components and files only.
        var (fileName, arguments) = options.CommandOverride?.Invoke(motor)
            ?? BuildCommand(motor, Paths, terminal, runnerId, SfPilotRunnerId.RunnerName());

        var info = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = motor.AppDir,
        };
        // ArgumentList quotes each argument, so paths with spaces reach the child unchanged.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        foreach (var (name, value) in MotorEnvironment) info.Environment[name] = value;

        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        // Motor output is written to the log line by line. The null Data that marks the end of a
        // stream is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) log.Write(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) log.Write(e.Data); };
        try
        {
            if (!process.Start()) // can return false when reusing an existing process
            {
                throw new InvalidOperationException("The motor did not start.");
            }
        }
        catch
        {
            // A Process that did not start is disposed here, because the caller never gets a
            // RunningMotor to dispose.
            process.Dispose();
            throw;
        }
        // The job is created and assigned only after a successful start.
        var job = new SfPilotJob();
        job.Assign(process);
        var running = new RunningMotor(process, job);

        // The event handlers are attached first, so the asynchronous readers start with them in
        // place.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // The key goes through stdin, not the argument list, so it does not appear in the
            // child's command line. Its UTF-8 bytes go to the pipe itself, not through the
            // StandardInput writer, whose encoding on .NET Framework and Mono is the console's.
            var line = new UTF8Encoding(false).GetBytes(key + "\n");
            process.StandardInput.BaseStream.Write(line, 0, line.Length);
            process.StandardInput.BaseStream.Flush();
        }
        catch (IOException)
        {
            // The motor has already closed stdin; the exit logic decides.
        }
        finally
        {
            // Closing stdin gives the child end-of-file after the single key line. The close may
            // fail if the pipe is already broken.
            try { process.StandardInput.Close(); } catch (IOException) { }
        }
        return running;
    }

    /// <summary>
    /// Kills the whole process tree, then waits up to 15 seconds for the exit event. The listed
    /// exceptions, from a process that is already gone or can no longer be queried, are ignored.
    /// The motor is always disposed, even after a timeout.
    /// </summary>
    private static async Task StopMotorAsync(RunningMotor? motor, SfPilotLog log)
    {
        if (motor == null) return;
        try
        {
            if (!motor.Process.HasExited)
            {
                motor.Process.Kill(entireProcessTree: true);
                log.Info("motor stopped (pid " + motor.Id + ")");
            }
            await Task.WhenAny(motor.Exited, Task.Delay(TimeSpan.FromSeconds(15)));
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException or NotSupportedException)
        {
        }
        finally
        {
            motor.Dispose();
        }
    }

    /// <summary>
    /// The mutex can exist while no one owns it, as long as any handle is still open. The method
    /// therefore tries a zero-wait acquire and reports true only when the acquire fails.
    /// </summary>
    internal static bool IsRunning(string mutexName = MutexName)
    {
        if (!Mutex.TryOpenExisting(mutexName, out var mutex))
        {
            return false;
        }

        using (mutex)
        {
            try
            {
                if (!mutex.WaitOne(0))
                {
                    return true;
                }
                mutex.ReleaseMutex();
                return false;
            }
            catch (AbandonedMutexException)
            {
                // After an abandoned wait, this thread owns the mutex. It releases it and reports
                // that no supervisor is running. ApplicationException covers a release by a thread
                // that does not own it.
                try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
                return false;
            }
        }
    }

    // Ask the running supervisor to stop (it closes its motor). False when no
    // supervisor is running under that name.
    internal static bool RequestStop(string eventName = StopEventName)
    {
        if (!EventWaitHandle.TryOpenExisting(eventName, out var stop))
        {
            return false;
        }

        using (stop)
        {
            // The event stays signalled after this handle is closed until the supervisor resets
            // it, so a supervisor already waiting on it still sees the request.
            stop.Set();
        }
        return true;
    }

    // Ask the supervisor to stop and wait (up to timeout) until it releases its
    // mutex. False when none was running.
    internal static bool StopAndWait(
        TimeSpan timeout, string mutexName = MutexName, string eventName = StopEventName)
    {
        if (!IsRunning(mutexName))
        {
            return false;
        }
        // Returns true once a stop was requested, whether or not the mutex was freed before the
        // deadline. The mutex is polled every 200 ms.
        RequestStop(eventName);
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline && IsRunning(mutexName))
        {
            Thread.Sleep(200);
        }
        return true;
    }

    // Prefer the installed copy in the app folder when it is at least as new
    // as this build; otherwise the exe this process runs from.
    internal static string LauncherExe()
    {
        var own = Environment.ProcessPath ?? "";
        var installed = Path.Combine(DashboardApp.AppFolder, "DormeDor.exe");
        try
        {
            // If the assembly has no version, 0.0 is used, so any installed copy with a readable
            // file version counts as at least as new.
            var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            if (!own.Equals(installed, StringComparison.OrdinalIgnoreCase)
                && File.Exists(installed)
                && Version.TryParse(FileVersionInfo.GetVersionInfo(installed).FileVersion, out var installedVersion)
                && installedVersion >= version)
            {
                return installed;
            }
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
        }
        // When the process runs under the dotnet.exe host, the supervisor cannot be launched from
        // the process path with the motor argument, so a published executable is required.
        if (own.Length == 0 || Path.GetFileName(own).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Publish the full SFShuttle EXE before starting SFPilot.");
        }
        return own;
    }

    // Starts the supervisor detached. Returns false when one already runs.
    internal static bool EnsureStarted()
    {
        // Another caller can start a supervisor between this check and the launch. The mutex wait
        // in Run then makes the second supervisor return 0.
        if (IsRunning())
        {
            return false;
        }
        StartDetached(LauncherExe());
        return true;
    }

    internal static void StartDetached(string exe)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        info.ArgumentList.Add(Argument);
        // Only the handle is disposed. The started supervisor keeps running on its own.
        Process.Start(info)?.Dispose();
    }

    // Wraps the exe replacement of an update: stop the supervisor that holds
    // the key, replace, then start the new exe even when the replacement
    // failed (the old supervisor would have died with it).
    internal static void AroundExeReplace(string newExe, Action replace)
    {
        // The stop waits up to 20 seconds. After that, replace runs even if the old supervisor
        // still holds the mutex.
        var wasRunning = StopAndWait(TimeSpan.FromSeconds(20));
        try { replace(); }
        finally
        {
            // A restart is attempted only if a supervisor was running before and the new
            // executable exists. Any exception from replace still propagates after this block.
            if (wasRunning && File.Exists(newExe))
            {
                try { StartDetached(newExe); }
                catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
                {
                    // The supervisor stays down for this session; the next login starts it.
                }
            }
        }
    }
}
