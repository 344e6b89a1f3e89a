/*
 * Exercises the server side of RemoteCalls: the table of served members, the per-argument check
 * and how InvokeAsync unwraps a method's task. The private Takes method exists only to supply
 * ParameterInfo objects for an enum, a nullable enum, a flags enum, a list of enums and a double.
 * Problem deserializes a JSON literal into one of those parameter types with RequestJson, then
 * hands ArgumentProblem both the raw element and the value; a null answer means the argument is
 * accepted. Target's methods cover Task<T>, ValueTask<T>, a plain Task and a synchronous throw.
 */
using System.Reflection;
using System.Text.Json;
using BelveRo.Data;

namespace BelveRo.Tests.Data;

/// <summary>The server half of a remote call: which members are served, how arguments are checked and how a call runs.</summary>
public sealed class RemoteCallsTests
{
    enum Seat { Captain, FirstOfficer }

    /// <summary>
    /// The flags are 1, 2 and 4, so any combination from 0 to 7 is defined and 8 is not.
    /// </summary>
    [Flags]
    enum Extras { None = 0, Wifi = 1, Galley = 2, Customs = 4 }

    static void Takes(Seat seat, Seat? spare, Extras extras, IReadOnlyList<Seat> seats, double rate) { }

    /// <summary>
    /// Takes is private and static, so the lookup needs NonPublic | Static. Single throws if no
    /// parameter has the given name.
    /// </summary>
    static ParameterInfo Parameter(string name) =>
        typeof(RemoteCallsTests).GetMethod(nameof(Takes), BindingFlags.NonPublic | BindingFlags.Static)!
            .GetParameters().Single(p => p.Name == name);

    static string? Problem(string name, string json)
    {
        var parameter = Parameter(name);
        using var doc = JsonDocument.Parse(json);
        // The value is deserialized before the check, and the check sees both forms. For example,
        // seat "1" is expected to be refused even though 1 is FirstOfficer's number;
        // "\"FirstOfficer\"" is accepted.
        var value = doc.RootElement.Deserialize(parameter.ParameterType, RemoteCalls.RequestJson);
        return RemoteCalls.ArgumentProblem(parameter, doc.RootElement, value);
    }

    [Fact]
    public void EveryServedMemberIsNamedOnce()
    {
        // The table is built when the class is first used; twin interfaces with an overloaded
        // served member would stop it here.
        var members = RemoteCalls.ServerMembers;

        Assert.NotEmpty(members);
        // Every served member's tag must say it runs on the server.
        Assert.All(members, m => Assert.Equal(OnlineRun.Server, RemoteCalls.TagOf(m.Value).Run));
        Assert.Equal(members.Count, members.Keys.Distinct().Count());
    }

    [Theory]
    [InlineData("seat", "\"FirstOfficer\"", false)]
    [InlineData("seat", "1", true)]
    [InlineData("spare", "null", false)]
    [InlineData("extras", "\"Wifi, Customs\"", false)]
    [InlineData("seats", "[\"Captain\", 0]", true)]
    [InlineData("seats", "[\"Captain\", \"FirstOfficer\"]", false)]
    [InlineData("rate", "1.5", false)]
    public void ArgumentsAreRefusedOnlyWhenWrittenWrong(string name, string json, bool refused) =>
        Assert.Equal(refused, Problem(name, json) is not null);

    [Fact]
    public void AnUndefinedEnumValueIsRefused()
    {
        var parameter = Parameter("extras");
        using var doc = JsonDocument.Parse("\"Wifi\"");

        // The raw element "Wifi" is valid, so the refusal of 8 rests on the value alone. Wifi |
        // Galley (3) is a defined combination and passes.
        Assert.NotNull(RemoteCalls.ArgumentProblem(parameter, doc.RootElement, (Extras)8));
        Assert.Null(RemoteCalls.ArgumentProblem(parameter, doc.RootElement, Extras.Wifi | Extras.Galley));
    }

    [Fact]
    public void ANonFiniteNumberIsRefused()
    {
        using var doc = JsonDocument.Parse("0");
        // The raw element 0 is a finite number, so NaN is refused on the deserialized value.
        Assert.NotNull(RemoteCalls.ArgumentProblem(Parameter("rate"), doc.RootElement, double.NaN));
    }

    /// <summary>
    /// RequestJson does not read numbers from strings, so a quoted "1.5" throws instead of becoming
    /// 1.5.
    /// </summary>
    [Fact]
    public void ARequestNumberMustBeANumber() =>
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<double>("\"1.5\"", RemoteCalls.RequestJson));

    sealed class Target
    {
        public Task<int> CountAsync() => Task.FromResult(3);
        public ValueTask<string> NameAsync() => ValueTask.FromResult("Tail");
        public Task DoneAsync() => Task.CompletedTask;
        /// <summary>
        /// This throws synchronously rather than returning a faulted task. The test at the end
        /// expects InvokeAsync to surface the InvalidOperationException itself.
        /// </summary>
        public Task<int> FailAsync() => throw new InvalidOperationException("no aircraft");
    }

    /// <summary>
    /// Target's methods take no arguments, so the argument array is empty. A new Target is made for
    /// each call.
    /// </summary>
    static Task<object?> Invoke(string name) =>
        RemoteCalls.InvokeAsync(typeof(Target).GetMethod(name)!, new Target(), []);

    [Fact]
    public async Task ACallAnswersWithWhatItsTaskHolds()
    {
        Assert.Equal(3, await Invoke(nameof(Target.CountAsync)));
        Assert.Equal("Tail", await Invoke(nameof(Target.NameAsync)));
        // A plain Task holds no result, so the call answers null.
        Assert.Null(await Invoke(nameof(Target.DoneAsync)));
    }

    [Fact]
    public async Task ACallThrowsItsOwnException() =>
        await Assert.ThrowsAsync<InvalidOperationException>(() => Invoke(nameof(Target.FailAsync)));
}
