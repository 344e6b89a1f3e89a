/*
 * Provides what a remote call needs on both sides: the route segment, three shared serialiser
 * setups, the table of served methods, argument checks and reflective invocation. Json strips
 * server-only profile members when writing. AnswerJson lets unknown enum names and keys degrade
 * instead of failing. RequestJson keeps enums by name and numbers strict. A server looks up a
 * method in ServerMembers by service and member name, checks each deserialised argument with
 * ArgumentProblem, and then runs it through InvokeAsync. ServerMembers is built once, when the
 * class is first used, from the interfaces in Interfaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>The wire shape of a remote service call: the route, the serialiser options the client and the server share, the members that are served, and the checks and invocation around a call.</summary>
public static class RemoteCalls
{
	/// <summary>The endpoint's path segment.</summary>
	public const string Route = "calls";

	/// <summary>The members of a <see cref="ClientProfile"/> that stay on the server and are left out of <see cref="Json"/>.</summary>
	public static readonly IReadOnlySet<string> ServerOnlyProfile = new HashSet<string>(StringComparer.Ordinal) { "Styles", "MotiveFactors", "States", "FortuneYear", "FortuneRun", "CultureChecked" };

	/// <summary>Writes an enum by its name and reads a name it can't place as the enum's unknown value instead of failing.</summary>
	private sealed class TolerantEnumConverterFactory : JsonConverterFactory
	{
		/// <summary>
		/// One shared by-name converter: the factory asks it for a typed inner converter per enum,
		/// which each TolerantEnumConverter wraps.
		/// </summary>
		private static readonly JsonStringEnumConverter ByName = new();

		public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

		/// <summary>
		/// The inner converter is built with the same options, so writing by name keeps whatever
		/// naming those options give it.
		/// </summary>
		public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
			(JsonConverter)Activator.CreateInstance(typeof(TolerantEnumConverter<>).MakeGenericType(typeToConvert), ByName.CreateConverter(typeToConvert, options))!;
	}

	private sealed class TolerantEnumConverter<T> : JsonConverter<T> where T : struct, Enum
	{
		// A name this version doesn't know reads as -1, never as the enum's first value and never as a failed read.
		private static readonly T Unknown = (T)Enum.ToObject(typeof(T), -1);
		/// <summary>
		/// Looked up once per enum type: only a flags enum gets the part-by-part fallback in Named.
		/// </summary>
		private static readonly bool IsFlags = typeof(T).IsDefined(typeof(FlagsAttribute), inherit: false);
		private JsonConverter<T> byName;

		public TolerantEnumConverter(JsonConverter<T> byName) => this.byName = byName;

		/// <summary>
		/// Only a string token gets the tolerant parse; any other token, such as a number, goes to
		/// the by-name converter unchanged.
		/// </summary>
		public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
			reader.TokenType == JsonTokenType.String
				? Named(reader.GetString())
				: byName.Read(ref reader, typeToConvert, options);

		/// <summary>
		/// Writing never degrades: every value is written exactly as the by-name converter writes
		/// it.
		/// </summary>
		public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => byName.Write(writer, value, options);

		// The same parse as a value, so a name reads alike as a value and as a key.
		public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => Named(reader.GetString());

		public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => byName.WriteAsPropertyName(writer, value, options);

		/// <summary>The value a name stands for, ignoring case; a flags enum's comma-joined parts are read each by its name, and a part that can't be placed is ignored.</summary>
		private static T Named(string? name)
		{
			// Parsing ignores case, so "red" and "Red" give the same value.
			if (Enum.TryParse(name, true, out T value)) return value;
			// A non-flags enum, or a missing name, falls back to -1 as a whole.
			if (!IsFlags || name == null) return Unknown;

			ulong bits = 0;
			// For a flags enum with Red = 1 and Blue = 2, "Red, Teal, Blue" fails as a whole, then
			// its parts give 1 | 2 = 3 and Teal is dropped; if no part is known, the result is 0.
			foreach (string part in name.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) if (Enum.TryParse(part, true, out T one)) bits |= Convert.ToUInt64(one, CultureInfo.InvariantCulture);
			return (T)Enum.ToObject(typeof(T), bits);
		}
	}

	/// <summary>A dictionary keyed by an enum: a key that can't be placed drops its entry rather than failing the whole dictionary.</summary>
	private sealed class TolerantEnumKeysConverterFactory : JsonConverterFactory
	{
		/// <summary>
		/// Matches only Dictionary, IDictionary and IReadOnlyDictionary with an enum key; other
		/// dictionary shapes keep the framework's own handling.
		/// </summary>
		public override bool CanConvert(Type typeToConvert) =>
			typeToConvert.IsGenericType
			&& typeToConvert.GetGenericArguments() is { Length: 2 } arguments && arguments[0].IsEnum
			&& typeToConvert.GetGenericTypeDefinition() is var definition
			&& (definition == typeof(Dictionary<,>) || definition == typeof(IDictionary<,>) || definition == typeof(IReadOnlyDictionary<,>));

		public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
		{
			Type[] arguments = typeToConvert.GetGenericArguments();
			// The converter gets the requested type together with its key and value types, so Read
			// can build a plain Dictionary and cast it to any of the three matched shapes.
			return (JsonConverter)Activator.CreateInstance(typeof(TolerantEnumKeysConverter<,,>).MakeGenericType(typeToConvert, arguments[0], arguments[1]))!;
		}
	}

	/// <summary>Builds the dictionary itself and skips a key it can't place, where the framework would fail the whole read.</summary>
	private sealed class TolerantEnumKeysConverter<TDictionary, TKey, TValue> : JsonConverter<TDictionary> where TDictionary : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : struct, Enum
	{
		public override TDictionary? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			// A dictionary must be a JSON object; any other token fails the read.
			if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException($"A {typeof(TDictionary).Name} reads from an object.");

			Dictionary<TKey, TValue> read = [];
			// Each pass starts on a property name; the loop ends on the object's EndObject token,
			// which is where a converter has to leave the reader.
			while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
			{
				// Keys parse ignoring case; a repeated key keeps the later value.
				bool known = Enum.TryParse(reader.GetString(), true, out TKey key);
				reader.Read();	// its value
				// Deserialising leaves the reader on the value's last token, so the next Read in
				// the loop lands on the following key.
				if (known) read[key] = JsonSerializer.Deserialize<TValue>(ref reader, options)!;
				else reader.Skip();	// a key this version doesn't know: skip its value whole, the next key follows
			}
			// Valid because every shape matched by the factory is implemented by Dictionary.
			return (TDictionary)(object)read;
		}

		public override void Write(Utf8JsonWriter writer, TDictionary value, JsonSerializerOptions options)
		{
			// Keys are written by whatever enum converter the options hold, so with AnswerJson
			// they go out by name through TolerantEnumConverter.
			JsonConverter<TKey> key = (JsonConverter<TKey>)options.GetConverter(typeof(TKey));
			writer.WriteStartObject();
			foreach ((TKey k, TValue v) in value) {
				key.WriteAsPropertyName(writer, k, options);
				JsonSerializer.Serialize(writer, v, options);
			}
			writer.WriteEndObject();
		}
	}

	/// <summary>
	/// Uses strict enum names and, unlike AnswerJson and RequestJson, drops the ServerOnlyProfile
	/// members of ClientProfile.
	/// </summary>
	public static JsonSerializerOptions Json { get; } = CreateJson([new JsonStringEnumConverter()], serverOnly: true);

	private static void StripServerOnly(JsonTypeInfo info)
	{
		if (info.Type != typeof(ClientProfile)) return;	// nothing else has these names in it
		// Walking backwards keeps RemoveAt from shifting indexes that are still to be visited;
		// matching uses the C# member name, not the camel-cased JSON name.
		for (int i = info.Properties.Count - 1; i >= 0; i--)
			if (info.Properties[i].AttributeProvider is MemberInfo m && ServerOnlyProfile.Contains(m.Name)) info.Properties.RemoveAt(i);
	}

	/// <summary>The options an answer is read with: an enum value or key that this version doesn't know degrades instead of failing the read.</summary>
	public static JsonSerializerOptions AnswerJson { get; } =
		CreateJson([new TolerantEnumConverterFactory(), new TolerantEnumKeysConverterFactory()]);

	/// <summary>The options a request is read with: enums by name and numbers strictly as numbers.</summary>
	public static JsonSerializerOptions RequestJson { get; } =
		CreateJson([new JsonStringEnumConverter()], JsonNumberHandling.Strict);

	/// <summary>
	/// Only public interfaces whose namespace is exactly BelveRo.Data count as services; nested
	/// namespaces are left out.
	/// </summary>
	public static IReadOnlyList<Type> Interfaces { get; } = [.. typeof(RemoteCalls).Assembly.GetTypes().Where(t => t is { IsInterface: true, IsPublic: true, Namespace: "BelveRo.Data" })];

	/// <summary>
	/// Static initialisers run in textual order, so Interfaces is filled before this table is
	/// built; an overload found here makes the class fail to initialise.
	/// </summary>
	public static IReadOnlyDictionary<(string Service, string Member), MethodInfo> ServerMembers { get; } = CreateServerMembers();

	/// <summary>The one place the serialisers are built from.</summary>
	private static JsonSerializerOptions CreateJson(JsonConverter[] enums, JsonNumberHandling numbers = JsonNumberHandling.AllowNamedFloatingPointLiterals, bool serverOnly = false)
	{
		// Web defaults give camel-case names and case-insensitive reads; fields are included, and
		// a cycle is written as null instead of failing.
		JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
		{
				IncludeFields = true,
				ReferenceHandler = ReferenceHandler.IgnoreCycles,
				NumberHandling = numbers
		};
		if (serverOnly) json.TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { StripServerOnly } };

		// Converters are tried in list order, so the enum converters are placed first.
		foreach (JsonConverter e in enums) json.Converters.Add(e);

		// Every setup gets the IReadOnlySet converter, since the framework's default handling
		// doesn't build that interface.
		json.Converters.Add(new ReadOnlySetConverterFactory());

		// Freezing makes the shared static options unchangeable and fills in the default resolver
		// when none was set.
		json.MakeReadOnly(true);
		return json;
	}

	/// <summary>
	/// Without an attribute a member counts as NotOnline, so ServerMembers never serves it.
	/// </summary>
	public static OnlineAttribute TagOf(MemberInfo member) => member.GetCustomAttribute<OnlineAttribute>() ?? new(OnlineRun.NotOnline, "Not available online.");	// an untagged member is not served.

	/// <summary>What a call returns over the wire: its final type; <c>null</c> when it returns nothing.</summary>
	public static Type? ResultType(MethodInfo method)
	{
		Type type = method.ReturnType;
		if (type == typeof(void) || type == typeof(Task) || type == typeof(ValueTask)) return null;
		// For example, Task<int> and ValueTask<int> give int, while a plain int return stays int.
		if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Task<>) || type.GetGenericTypeDefinition() == typeof(ValueTask<>))) return type.GetGenericArguments()[0];
		return type;
	}

	/// <summary>Invokes a method, rethrowing the method's own exception rather than the reflection wrapper around it, and awaits a task or value task it returns, giving back its result.</summary>
	public static async Task<object?> InvokeAsync(MethodInfo method, object? target, object?[] arguments)
	{
		object? value;
		// A reflection call wraps the method's own exception; the filter catches only a wrapper
		// that holds one.
		try { value = method.Invoke(target, arguments); }
		catch (TargetInvocationException x) when (x.InnerException is { } inner) {
			// Rethrows the inner exception and keeps its original stack trace.
			ExceptionDispatchInfo.Capture(inner).Throw();
			// Never reached, since Throw always throws; it exists only to satisfy the compiler.
			throw;
		}

		if (value is Task task) {
			await task;
			// The result is read through reflection because T isn't known here; whether to read it
			// follows the declared return type, so a method declared as plain Task gives null.
			return ResultType(method) is null ? null : task.GetType().GetProperty("Result")!.GetValue(task);
		}

		// A non-generic ValueTask arrives boxed; ValueTask<T> doesn't derive from it and goes to
		// the next branch.
		if (value is ValueTask aloneTask) {
			await aloneTask;
			return null;
		}

		if (value?.GetType() is { IsGenericType: true } constructed && constructed.GetGenericTypeDefinition() == typeof(ValueTask<>)) {
			// AsTask is found through reflection so it can be awaited and its Result read without
			// knowing T.
			Task asTask = (Task)constructed.GetMethod("AsTask")!.Invoke(value, null)!;
			await asTask;
			return asTask.GetType().GetProperty("Result")!.GetValue(asTask);
		}

		return value;
	}

	/// <summary>What is wrong with an argument before the method is called: an enum written as a number or outside its values, a list of enums holding either, or a number that isn't finite; <c>null</c> when nothing is.</summary>
	public static string? ArgumentProblem(ParameterInfo parameter, JsonElement raw, object? value)
	{
		Type type = parameter.ParameterType;

		if (EnumOf(type) is { } enums) {
			// An enum parameter is refused when its raw JSON is a number, even if that number is a
			// defined value.
			if (raw.ValueKind == JsonValueKind.Number) return $"{parameter.Name} is written by its name, not a number.";

			// A null value passes, for example when a nullable enum is left out.
			return value is null || IsDefined(enums, value) ? null : $"{parameter.Name} isn't one of the {enums.Name} values.";
		}

		if (ElementOf(type) is { } element && EnumOf(element) is { } listed) {
			// One numeric item anywhere in the array refuses the whole list.
			if (raw.ValueKind == JsonValueKind.Array && raw.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.Number)) return $"{parameter.Name} lists its values by their names, not numbers.";
			// Null items are skipped; every other item has to be a defined value or a valid flags
			// combination.
			if (value is System.Collections.IEnumerable list && list.Cast<object?>().Any(v => v is not null && !IsDefined(listed, v))) return $"{parameter.Name} holds a value that isn't one of the {listed.Name} values.";
			return null;
		}

		// NaN and the infinities are refused for double and float parameters.
		if (value is double d && !double.IsFinite(d) || value is float f && !float.IsFinite(f)) return $"{parameter.Name} isn't a finite number.";

		return null;
	}

	/// <summary>The enum a parameter passes, behind at most a <c>Nullable&lt;T&gt;</c>: <c>null</c> when it passes none.</summary>
	private static Type? EnumOf(Type type) => (Nullable.GetUnderlyingType(type) ?? type) is { IsEnum: true } enums ? enums : null;

	/// <summary>The element type of an array or an <c>IEnumerable&lt;T&gt;</c>; <c>null</c> for a string or a type that is neither.</summary>
	private static Type? ElementOf(Type type)
	{
		// A string is excluded because it is itself a sequence of characters.
		if (type == typeof(string)) return null;
		if (type.IsArray) return type.GetElementType();
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)) return type.GetGenericArguments()[0];

		// Any other type uses the first IEnumerable<T> among its interfaces, so for a dictionary
		// the element is a key-value pair, never an enum.
		return type.GetInterfaces()
				   .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				   ?.GetGenericArguments()[0];
	}

	/// <summary>Whether a value is one of the enum's constants or, for a flags enum, a combination of its flags.</summary>
	private static bool IsDefined(Type enumType, object value)
	{
		// A defined single constant passes, for flags and non-flags enums alike.
		if (Enum.IsDefined(enumType, value)) return true;
		if (!enumType.IsDefined(typeof(FlagsAttribute), false)) return false;
		try {
			// Every bit the value sets must be one of the enum's flags.
			long flags = Enum.GetValues(enumType).Cast<object>().Select(v => Convert.ToInt64(v, CultureInfo.InvariantCulture)).Aggregate(0L, (bits, v) => bits | v);
			// With flags 1, 2 and 4 the mask is 7: the value 5 passes, while 8 leaves 8 & ~7 = 8
			// and fails. A value too large for a long overflows and is refused.
			return (Convert.ToInt64(value, CultureInfo.InvariantCulture) & ~flags) == 0;
		} catch (OverflowException) { return false; }
	}

	/// <exception cref="InvalidOperationException">A served member is overloaded: the route addresses a member by its name alone.</exception>
	private static Dictionary<(string, string), MethodInfo> CreateServerMembers()
	{
		Dictionary<(string, string), MethodInfo> members = [];
		// Special-name methods such as property accessors are skipped, and only methods tagged to
		// run on the server are kept.
		foreach (Type service in Interfaces)
			foreach (MethodInfo member in service.GetMethods().Where(m => !m.IsSpecialName && TagOf(m).Run == OnlineRun.Server))
				if (!members.TryAdd((service.Name, member.Name), member))
					throw new InvalidOperationException($"{service.Name}.{member.Name} is overloaded: a remote call names one member.");
		return members;
	}

	private sealed class ReadOnlySetConverterFactory : JsonConverterFactory
	{
		/// <summary>
		/// Only IReadOnlySet&lt;T&gt; itself is matched; concrete set types use the framework's own
		/// handling.
		/// </summary>
		public override bool CanConvert(Type typeToConvert) => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(IReadOnlySet<>);

		public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
			(JsonConverter)Activator.CreateInstance(typeof(ReadOnlySetConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;
	}

	private sealed class ReadOnlySetConverter<T> : JsonConverter<IReadOnlySet<T>>
	{
		/// <summary>
		/// Reads into a HashSet, so repeated items collapse into one.
		/// </summary>
		public override IReadOnlySet<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => JsonSerializer.Deserialize<HashSet<T>>(ref reader, options)!;
		/// <summary>
		/// Writing through AsEnumerable makes the serialiser treat the set as a plain sequence,
		/// producing a JSON array without coming back to this converter.
		/// </summary>
		public override void Write(Utf8JsonWriter writer, IReadOnlySet<T> value, JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value.AsEnumerable(), options);
	}
}
