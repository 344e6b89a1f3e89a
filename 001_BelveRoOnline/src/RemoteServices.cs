/*
 * Builds DispatchProxy objects for service interfaces that send each call one of three ways, as
 * the member's Online tag says: to the local service object, to the server through the api as
 * JSON, or to Neutral's empty answer. RemoteServices holds the state the proxies share: the api,
 * the ReadCache, RecentReads and the Kept dictionary of shared read tasks, which are dropped
 * whenever the api is replaced or its reachability changes. Inside a proxy, a Route decided once
 * per method turns the arguments into a name-keyed dictionary. Reads are shared by their
 * serialized arguments and may be answered from the cache while the server is away. Writes are
 * sent once, clear recent reads before and after, and raise Wrote on success. Failures to reach
 * the server become ServerUnreachableException or ChangeOutcomeUnknownException.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelveRo.Data;

namespace BelveRo.Online;

/// <summary>
/// Plays a service in a career it doesn't live in. Built into a career service:
/// <see cref="Create{T}"/> returns a <b>T</b> that is used just like the real
/// thing, but everything it does is either run on this PC (the pure business
/// rules: the server and this PC are the same game) or asked of the server.
/// Which is which is what each member's tag says.
///
/// So the service's own code is the single copy of every rule, and a career on
/// the server has no twin of that code that could drift from it. When there is
/// no server (<see cref="Api"/> unset) the proxy runs everything on the local
/// service.
/// </summary>
public sealed class RemoteServices
{
    /// <summary>
    /// Set only through Api, so the ReachableChanged subscription always moves with the value.
    /// </summary>
    private CharterApi? _api;

    /// <summary>The career's connection, for careers that live on a server.</summary>
    public CharterApi? Api
    {
        get => _api;
        set
        {
            // Unhooks the old api first, so that once it is replaced it can no longer clear this
            // instance's reads.
            if (_api is not null)
                _api.ReachableChanged -= OnReachableChanged;
            _api = value;
            if (_api is not null)
                _api.ReachableChanged += OnReachableChanged;
            // Shared and kept answers belong to the previous api, so the next read asks the new
            // one; Cache itself is emptied only by ForgetReads.
            Recent.Forget();
            Kept.Clear();
        }
    }

    /// <summary>Whether there is a server to match (<see cref="Api"/> is set).</summary>
    public bool Shared => Api is not null;

    /// <summary>Raised after a career write has been stored on the server, so that whatever shows a career's state here can refresh it.</summary>
    public event Action? Wrote;

    /// <summary>
    /// Raised by WriteAsync, and only after a write returned without an exception.
    /// </summary>
    internal void OnWrote() => Wrote?.Invoke();

    /// <summary>Throws the on-disk copy of what this PC reads away, so the next read asks the server. Returns whether there was something there to throw away.</summary>
    public bool ForgetReads()
    {
        // Only Cache.Forget's result is returned; Recent and Kept are cleared every time
        // regardless.
        var dropped = Cache.Forget();
        Recent.Forget();
        Kept.Clear();
        return dropped;
    }

    /// <summary>
    /// The server coming back reads as a change in the world. A read can
    /// legitimately be cached and re-answered for seconds: that is right while
    /// the server is away (no read fails on an uncertain answer) and wrong past
    /// its return, where the next thing to ask has to be the server's answer,
    /// not the one from before.
    /// </summary>
    private void OnReachableChanged(bool reachable)
    {
        // A change either way drops the shared and kept answers; only a return to reachable also
        // calls Cache.Live.
        Recent.Forget();
        Kept.Clear();
        if (reachable)
            Cache.Live();
    }

    /// <summary>This PC's copy of the reads it has made, answered from while the server is away.</summary>
    public ReadCache Cache { get; } = new(null);

    /// <summary>The recent reads answers are taken from.</summary>
    public RecentReads Recent { get; } = new();

    /// <summary>The shared per-career reads everyone is asking at once, answered once each. Keyed by member and exact arguments; entries are dropped when the question stops being current.</summary>
    internal ConcurrentDictionary<(string Member, string Key), Task<JsonElement>> Kept { get; } = new();

    /// <summary>Returns a <b>T</b> that runs <paramref name="local"/>'s methods where they are run locally, and asks the server where that differs (and where there is no local to hand: the <see cref="Neutral"/> members a client answers for).</summary>
    public T Create<T>(T? local = null) where T : class
        => (T)Create(typeof(T), local);

    /// <summary>The non-generic form of <see cref="Create{T}"/>, for callers that don't hold the type of the contract. <paramref name="local"/> must implement it.</summary>
    public object Create(Type contract, object? local = null)
    {
        // DispatchProxy can only implement interfaces, so a class type is refused up front.
        if (!contract.IsInterface)
            throw new ArgumentException(contract.Name + " isn't an interface.", nameof(contract));
        // Checked here because Forward later invokes the contract's methods on local by
        // reflection, where a mismatch would fail on every call instead.
        if (local is not null && !contract.IsInstanceOfType(local))
            throw new ArgumentException(local.GetType().Name + " isn't a " + contract.Name + ".", nameof(local));
        // A new instance deriving from ServiceProxy that implements contract; it is bound at once,
        // because its Invoke dereferences _services.
        var proxy = (ServiceProxy)DispatchProxy.Create(contract, typeof(ServiceProxy));
        proxy.Bind(this, local);
        return proxy;
    }
}

/// <summary>A <see cref="DispatchProxy"/> that turns every call into a run + server route: that is the whole "twin" (no hand-written twin to drift). It is not used directly: <see cref="RemoteServices.Create{T}"/> builds it. Its members are implementation details.</summary>
public class ServiceProxy : DispatchProxy
{
    /// <summary>Each member's route, decided once.</summary>
    private static readonly ConcurrentDictionary<MethodInfo, Route> Routes = new();

    /// <summary>The disposition and return of a member: how to answer calls to it.</summary>
    private sealed class Route
    {
        private readonly MethodInfo _method;
        private readonly ParameterInfo[] _parameters;
        /// <summary>
        /// Turns the raw JSON task into the member's typed task; it stays null for members that
        /// return a plain Task or aren't run on the server.
        /// </summary>
        private readonly Func<Task<JsonElement>, object?>? _read;

        /// <summary>
        /// The tag is read from the property or event an accessor belongs to when there is one,
        /// otherwise from the method itself.
        /// </summary>
        private Route(MethodInfo method)
        {
            _method = method;
            _parameters = method.GetParameters();
            Tag = RemoteCalls.TagOf(MemberOf(method));
            // Only server-run members with a result type get a converter.
            if (Tag.Run == OnlineRun.Server
                && RemoteCalls.ResultType(method) is { } result)
                _read = ReadMethod.MakeGenericMethod(result)
                    .CreateDelegate<Func<Task<JsonElement>, object?>>();
        }

        /// <summary>What the member says: its route.</summary>
        public OnlineAttribute Tag { get; }

        /// <summary>Decides the member's route.</summary>
        public static Route Of(MethodInfo method) => new(method);

        public object? Call(CharterApi api, RemoteServices services, object?[] args)
        {
            // Checked per call rather than in the constructor, so a Route can be built for any
            // member; only a server-run member returning neither Task nor a result type reaches
            // this throw.
            if (_method.ReturnType != typeof(Task) && _read is null)
                throw new NotSupportedException(_method.DeclaringType!.Name + "." + _method.Name
                    + " doesn't return a task: it can't run on the server.");

            // Every parameter but a cancellation is the member's arguments.
            var arguments = new Dictionary<string, object?>(_parameters.Length);
            // Stays None when the member takes no token; if there are several, the last one wins.
            var ct = CancellationToken.None;
            for (var i = 0; i < _parameters.Length; i++)
            {
                // Parameter names become the dictionary keys, so arguments go out by name, not by
                // position.
                if (_parameters[i].ParameterType == typeof(CancellationToken))
                    ct = (CancellationToken)args[i]!;
                else
                    arguments[_parameters[i].Name!] = args[i];
            }
            // For a plain Task member, the Task<JsonElement> itself is returned and callers see it
            // as a Task; otherwise _read wraps it as a task of the result type.
            var read = Ask(api, services, arguments, ct);
            return _read is null ? read : _read(read);
        }

        private Task<JsonElement> Ask(CharterApi api, RemoteServices services,
            Dictionary<string, object?> arguments, CancellationToken ct)
        {
            // The member is asked for under its declaring type's name and its own.
            var member = _method.DeclaringType!.Name + "." + _method.Name;
            // Anything not tagged ReadOnly is a change and goes through the write path, with no
            // sharing and no cache.
            if (!Tag.ReadOnly)
                return WriteAsync(api, services, member, arguments, ct);

            // A read's answer is the world's and is the same for everyone
            // asking, so equal calls share one question and one answer.
            var key = JsonSerializer.Serialize(arguments, RemoteCalls.Json);
            // Kept reads ignore the caller's token: the question is asked with
            // CancellationToken.None, so one caller's cancellation can't fail it for everyone else
            // sharing the task. Two calls with equal arguments serialize to the same key and land
            // on the same entry.
            if (Tag.Keep)
            {
                // A kept entry lasts as long as its question is current, not for
                // a moment either side of an answer; a failed one is dropped.
                var entry = (member, key);
                // The completion source's task is offered to the dictionary before any work
                // starts; RunContinuationsAsynchronously keeps awaiters from running inline on
                // whichever thread completes it.
                var question = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
                var task = services.Kept.GetOrAdd(entry, question.Task);
                // Only the caller whose task won the GetOrAdd starts the question; every other
                // caller gets the winner's task and starts nothing.
                if (ReferenceEquals(task, question.Task))
                    RecentReads.Pipe(question,
                        start: () => KeepAsync(api, services, member, key, arguments),
                        done: ok =>
                        {
                            // A success stays in Kept until the next clear (an api change,
                            // ForgetReads or a reachability change). A failure is removed only if
                            // the entry still holds this very task, so a newer question added
                            // meanwhile is kept.
                            if (!ok)
                                services.Kept.TryRemove(new KeyValuePair<(string, string), Task<JsonElement>>(entry, question.Task));
                        });
                // May be another caller's question, either already answered or still running.
                return task;
            }
            // A read without a token can't be cancelled, so it may share its
            // question with whatever else is asking (see RecentReads); with one
            // it is asked on its own, because folding it into a shared question
            // would hand this PC an error the caller never asked for.
            return ct.CanBeCanceled
                ? CallAsync(api, services.Cache, member, key, arguments, ct)
                : services.Recent.GetOrStart(member, key,
                    () => CallAsync(api, services.Cache, member, key, arguments, ct),
                    TimeSpan.FromSeconds(Tag.KeepSeconds));
        }

        /// <summary>
        /// A kept read, asked once and, if the server turns it away for now,
        /// asked once more after a wait: the wait a refusal names is honoured,
        /// up to ten seconds; without one it is a second.
        /// </summary>
        private async Task<JsonElement> KeepAsync(CharterApi api, RemoteServices services,
            string member, string key, Dictionary<string, object?> arguments)
        {
            // Both tries pass CancellationToken.None, because this task is shared through Kept.
            try
            {
                return await CallAsync(api, services.Cache, member, key, arguments, CancellationToken.None).ConfigureAwait(false);
            }
            catch (CharterApiException busy) when (busy.Transient)
            {
                // For example, a RetryAfter of 3 s waits 3 s, one of 25 s is capped at 10 s, and
                // none or zero waits 1 s.
                var wait = busy.RetryAfter is { } after && after > TimeSpan.Zero
                    ? (after < TimeSpan.FromSeconds(10) ? after : TimeSpan.FromSeconds(10))
                    : TimeSpan.FromSeconds(1);
                await Task.Delay(wait).ConfigureAwait(false);
                // There is only one retry: a second refusal or any other failure propagates, and
                // the end callback in Ask then drops the entry.
                return await CallAsync(api, services.Cache, member, key, arguments, CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A change to the career, asked exactly once: a retry here is the one
        /// thing that could doubt a change that already happened, and so is the
        /// one thing that isn't allowed (see <see cref="CharterApiException.Transient"/>).
        /// What is read back afterwards comes from the ordinary reads, which are
        /// asked again on their own.
        /// </summary>
        private async Task<JsonElement> WriteAsync(CharterApi api, RemoteServices services,
            string member, Dictionary<string, object?> arguments, CancellationToken ct)
        {
            // No read here may be answered from an answer a change has already
            // overtaken: this PC's own copy of a read can't be waited to, so it
            // won't be asked at all while a change of its own is running.
            services.Recent.Forget();
            try
            {
                // A null key tells CallAsync this is a change: it isn't served from or stored in
                // the cache, and a timeout becomes ChangeOutcomeUnknownException. Nothing here
                // retries it, so each call sends it at most once.
                var result = await CallAsync(api, services.Cache, member, null, arguments, ct);
                // The server now holds what this writes: the page can come back
                // from it rather than from the PC's own copy.
                services.OnWrote();
                // OnWrote fires only when the call returned; a failure skips it, but the finally
                // still runs.
                return result;
            }
            finally
            {
                // The change is over, and the world it answered is not the one
                // anyone should be shown for the next few seconds.
                services.Recent.Forget();
            }
        }

        private async Task<JsonElement> CallAsync(CharterApi api, ReadCache cache,
            string member, string? key, Dictionary<string, object?> arguments, CancellationToken ct)
        {
            // The declaring interface's name and the method name are sent as separate parts;
            // member joins them for the cache and the log.
            var tag = _method.DeclaringType!.Name;
            var action = _method.Name;
            // While the server can't be reached, a read this PC has made before
            // is answered from its copy; what hasn't been read on this PC before
            // has nothing to be shown from, and is asked anyway.
            var cached = key is not null && !Tag.NotCached;
            // Only cacheable reads are served without asking while the api reports unreachable; a
            // read with no copy yet still goes to the server.
            if (!api.Reachable && cached)
            {
                var shown = cache.Shown(member, key);
                if (shown is not null)
                    return shown.Value;
            }
            // The read is kept with the moment it was asked.
            var asked = cache.UtcNow;
            try
            {
                // Admin work can outlast the reading timeout, so its calls carry
                // the longer admin one.
                TimeSpan? timeout = Tag.Admin ? api.AdminTimeout : null;
                // Reads and changes go through different api calls; Admin-tagged members pass the
                // api's AdminTimeout, and the rest pass null.
                var result = key is not null
                    ? await api.ReadAsync(tag, action, arguments, ct, timeout).ConfigureAwait(false)
                    : await api.CallAsync(tag, action, arguments, ct, timeout).ConfigureAwait(false);
                // The copy is stamped with the time taken before the call, so it never looks newer
                // than the question it answers.
                if (cached)
                    cache.Put(member, key!, result, asked);
                return result;
            }
            catch (ChangeOutcomeUnknownException)
            {
                // Caught first, so it passes through unchanged instead of reaching the catches
                // below.
                throw;
            }
            catch (Exception ex) when (key is null && !ct.IsCancellationRequested && api.Reachable
                && Failure.Of(ex, ct) == FailureKind.TimedOut)
            {
                // A change that outlasted the question this PC asked: the server
                // can still finish it. The honest answer is that nothing is
                // known about it (and it must not be asked again until it has
                // been), which is a different thing from the server being away:
                // there the change certainly didn't happen, and what a change
                // there must not be is one asked twice.
                throw new ChangeOutcomeUnknownException(
                    "The shared world (" + api.ServerName + ") didn't answer in time: the change may have gone through. "
                    + "Don't do it again yet: the page shows what the server has once it's reloaded.", ex);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested
                && (!api.Reachable || Failure.Unreachable(ex, ct)))
            {
                // No server: a read still answers from this PC's copy, as last
                // read; a change says it couldn't be made rather than failing
                // mid-page.
                if (cached)
                {
                    // The same lookup as before the call, this time after a failure found the
                    // server unreachable; the copy's ReadUtc is logged so its age shows.
                    var shown = cache.Shown(member, key);
                    if (shown is not null)
                    {
                        OnlineLog.For<RemoteServices>().LogDebug(ex,
                            "{Member} answered from this PC's copy of {ReadUtc:u}: the server can't be reached",
                            member, shown.ReadUtc);
                        return shown.Value;
                    }
                }
                // Three messages: a read with no copy, a change that Failure.OutcomeUnknown says
                // may have gone through, and a change that wasn't made. A cancelled token fails
                // both catch filters, so cancellation escapes as it is.
                throw new ServerUnreachableException(key is not null
                        ? "The shared world (" + api.ServerName + ") can't be reached, and this hasn't been read on this PC yet. "
                          + "Charter Inc keeps trying."
                        : Failure.OutcomeUnknown(ex, ct)
                        ? "The shared world (" + api.ServerName + ") didn't answer: the change may have gone through. "
                          + "Don't do it again yet: the page shows what the server has once it answers."
                        : "The shared world (" + api.ServerName + ") can't be reached, so nothing can be changed for now. "
                          + "Charter Inc keeps trying; the pages show what they last read.", ex);
            }
        }

        /// <summary>
        /// Its object return lets MakeGenericMethod bind it to one Func&lt;Task&lt;JsonElement&gt;,
        /// object?&gt; delegate for any result type; the object it returns is Typed's
        /// Task&lt;T?&gt;.
        /// </summary>
        private static object? ReadAsync<T>(Task<JsonElement> call) => Typed<T>(call);

        /// <summary>
        /// Answers are deserialized with RemoteCalls.AnswerJson, not the Json options used to build
        /// read keys.
        /// </summary>
        private static async Task<T?> Typed<T>(Task<JsonElement> call)
        {
            // A failed or cancelled call rethrows here, so the typed task faults or cancels the
            // same way.
            var answer = await call.ConfigureAwait(false);
            // The answer arrives on a connection's reader thread; with a UI
            // thread waiting, the answer is read on the pool so that whatever
            // the caller attaches doesn't hold up the reader and the server
            // answers queued behind it. A test or a console program captures no
            // context, and there the pool callback would be paid for nothing.
            return SynchronizationContext.Current is not null
                ? await Task.Run(() => JsonSerializer.Deserialize<T>(answer, RemoteCalls.AnswerJson)).ConfigureAwait(false)
                : JsonSerializer.Deserialize<T>(answer, RemoteCalls.AnswerJson);
        }

        /// <summary>The property or event an accessor belongs to, whose tag is the one that counts; any other method is its own member.</summary>
        private static MemberInfo MemberOf(MethodInfo method)
        {
            // Ordinary methods are their own member; only compiler-named accessors (IsSpecialName)
            // are mapped.
            if (!method.IsSpecialName)
                return method;
            var type = method.DeclaringType!;
            var name = method.Name;
            MemberInfo? member;
            // The prefixes "get_", "set_" and "add_" are four characters long and "remove_" is
            // seven; for example, remove_Changed looks up the event Changed.
            if (name.StartsWith("get_") || name.StartsWith("set_"))
                member = type.GetProperty(name.Substring(4));
            else if (name.StartsWith("add_"))
                member = type.GetEvent(name.Substring(4));
            else if (name.StartsWith("remove_"))
                member = type.GetEvent(name.Substring(7));
            else
                member = null;
            // Falls back to the accessor itself when no property or event of that name is found,
            // so its own tag applies.
            return member ?? method;
        }

        /// <summary>
        /// ReadAsync is private and static, hence the NonPublic | Static flags; the lookup runs
        /// once, when Route's static fields are first initialized.
        /// </summary>
        private static readonly MethodInfo ReadMethod = typeof(Route)
            .GetMethod(nameof(ReadAsync), BindingFlags.Static | BindingFlags.NonPublic)!;
    }

    /// <summary>
    /// The path for locally-run members, and for every member when there is no api.
    /// </summary>
    private object? Forward(MethodInfo method, object?[] args)
    {
        // With no local service, event subscriptions succeed as no-ops (add and remove return
        // void), and every other member is refused.
        if (_local is null)
        {
            // With no local service there is no feed to be had from here, and a
            // page that still subscribes while it waits isn't refused for it.
            if (method.IsSpecialName && (method.Name.StartsWith("add_") || method.Name.StartsWith("remove_")))
                return null;
            // The message depends on the cause: with no api at all the user is told to sign in;
            // with an api, the member is locally-run but this proxy holds no local service.
            return Refuse(method, _services.Api is null
                ? "Sign in to the shared world first."
                : method.DeclaringType!.Name + "." + method.Name + " runs on this PC, which doesn't carry the game: it isn't available.");
        }
        try
        {
            // Synchronous exceptions come back wrapped by reflection; a faulted task returned by
            // an async member passes through unchanged.
            return method.Invoke(_local, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is { } inner)
        {
            // Rethrows the inner exception with its original stack trace, so callers see the
            // service's own exception type.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw();
            // Present only because the compiler can't tell that Throw never returns.
            throw; // unreachable
        }
    }

    /// <summary>Fails a call to something there is no one to play it for, the way the thing itself would have on a career that never had someone playing this part.</summary>
    private static object? Refuse(MethodInfo method, string? reason)
    {
        // A null reason gives a generic message naming the method.
        var ex = new NotSupportedException(reason ?? method.Name + " isn't available in a shared career.");
        // For Task members, the failure is delivered through the returned task, as an async method
        // would deliver it.
        if (method.ReturnType == typeof(Task))
            return Task.FromException(ex);
        // Requires the return type to be exactly Task of that result before building
        // Task.FromException of the same type.
        if (RemoteCalls.ResultType(method) is { } result
            && method.ReturnType == typeof(Task<>).MakeGenericType(result))
            return FromException.MakeGenericMethod(result).Invoke(null, [ex]);
        // Any other return type throws synchronously at the call.
        throw ex; // a plain member with nothing to play it
    }

    /// <summary>
    /// Picks the generic FromException overload, the only one Single can match.
    /// </summary>
    private static readonly MethodInfo FromException = typeof(Task).GetMethods()
        .Single(m => m is { Name: "FromException", IsGenericMethod: true });

    /// <summary>
    /// Marked null! because DispatchProxy creates the instance through a parameterless constructor;
    /// Bind sets it right after creation.
    /// </summary>
    private RemoteServices _services = null!;
    private object? _local;

    /// <summary>
    /// Called once by RemoteServices.Create, before the proxy is handed out.
    /// </summary>
    internal void Bind(RemoteServices services, object? local)
    {
        _services = services;
        _local = local;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(targetMethod);
        // An empty array lets Forward and Call index args without a null check.
        args ??= [];
        // Read once, so the whole call uses one api even if Api is replaced meanwhile.
        var api = _services.Api;
        // Without an api, every member, whatever its tag, runs locally or is refused in Forward.
        if (api is null)
            return Forward(targetMethod, args);
        // The route is built on first use and reused by later calls to the same method.
        var route = Routes.GetOrAdd(targetMethod, Route.Of);
        // Any tag value other than these three is refused with the tag's own Reason.
        return route.Tag.Run switch
        {
            OnlineRun.Server => route.Call(api, _services, args),
            OnlineRun.Local => Forward(targetMethod, args),
            OnlineRun.Skip => Neutral.Answer(targetMethod.ReturnType),
            _ => Refuse(targetMethod, route.Tag.Reason),
        };
    }
}

/// <summary>The replies that are the same for every career, wherever it lives: nothing of the server's is behind them, because no call is made.</summary>
public static class Neutral
{
    /// <summary>
    /// Task.FromResult has a single generic overload, so the lookup by name finds exactly one
    /// method.
    /// </summary>
    private static readonly MethodInfo FromResult = typeof(Task).GetMethod(nameof(Task.FromResult))!;

    /// <summary>What the member should answer with locally, judged by its return type.</summary>
    public static object? Answer(Type returnType)
    {
        // void members get null, which the proxy's caller never sees.
        if (returnType == typeof(void))
            return null;
        if (returnType == typeof(Task))
            return Task.CompletedTask;
        // For example, Task<int> is answered with a completed Task<int> holding 0, through
        // FromResult<int>(Of(int)).
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = returnType.GetGenericArguments()[0];
            return FromResult.MakeGenericMethod(result).Invoke(null, [Of(result)]);
        }
        return Of(returnType);
    }

    /// <summary>An empty answer of a type: no list of anything, no table, no word. Only to get the surfaces ready for filling instead of throwing while asking for an answer.</summary>
    public static object? Of(Type type, int depth = 0)
    {
        // Covers structs and primitives with their default values: 0, false, or a zeroed struct;
        // for a Nullable type, CreateInstance yields null.
        if (type.IsValueType)
            return Activator.CreateInstance(type);
        // string has no parameterless constructor, so it is handled before the constructor search
        // and answers null.
        if (type == typeof(string))
            return null;
        if (type.IsArray)
            return Array.CreateInstance(type.GetElementType()!, 0);
        // Collection interfaces get an empty concrete value: an empty array for the list and
        // enumerable interfaces, a HashSet for sets and a Dictionary for dictionaries; any other
        // generic interface gets null.
        if (type.IsGenericType && type.IsInterface)
        {
            var definition = type.GetGenericTypeDefinition();
            var args = type.GetGenericArguments();
            return definition == typeof(IEnumerable<>) || definition == typeof(IReadOnlyList<>)
                || definition == typeof(IReadOnlyCollection<>) || definition == typeof(IList<>)
                || definition == typeof(ICollection<>)
                ? Array.CreateInstance(args[0], 0)
                : (definition == typeof(IReadOnlySet<>) || definition == typeof(ISet<>))
                ? Activator.CreateInstance(typeof(HashSet<>).MakeGenericType(args))
                : (definition == typeof(IReadOnlyDictionary<,>) || definition == typeof(IDictionary<,>))
                ? Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(args))
                : (object?)null;
        }
        // depth ends the recursion through constructor parameters: the top type is depth 0, and a
        // type reached through four nested constructors (depth 4) answers null. Value types are
        // handled earlier and aren't limited.
        if (type.IsAbstract || type.IsInterface || depth > 3)
            return null;
        // DTOs in this codebase are immutable records; the parameterless
        // constructor and a single-constructor-with-all-defaults case covers the
        // patterns the member answers pass.
        var empty = type.GetConstructor(Type.EmptyTypes);
        // A parameterless constructor wins when there is one, even alongside other constructors.
        if (empty is not null)
            return empty.Invoke(null);
        var constructors = type.GetConstructors();
        // Only a type with exactly one public constructor is built from its parameters: each takes
        // its declared default or, failing that, its own empty value one level deeper.
        if (constructors is [var single])
            return single.Invoke(single.GetParameters()
                .Select(p => p.HasDefaultValue ? p.DefaultValue : Of(p.ParameterType, depth + 1))
                .ToArray());
        // A type with several public constructors and no parameterless one gets no choice made for
        // it and answers null.
        return null;
    }
}

/// <summary>The work at hand could not be done because the world can't be reached from this PC.</summary>
public sealed class ServerUnreachableException(string message, Exception? inner = null)
    : InvalidOperationException(message, inner);

/// <summary>
/// A change whose answer has not come back: the server can still finish it, and
/// nothing has been said about it. That is a different thing from the server
/// being away: there the change certainly did not happen, and what a change
/// there must not be is one asked twice. Here it may have happened, and doing
/// the same thing again is exactly what must not be done: the answer is that
/// nothing is known (see <see cref="RemoteServices.Create{T}"/>).
/// </summary>
public sealed class ChangeOutcomeUnknownException(string message, Exception inner)
    : InvalidOperationException(message, inner);
