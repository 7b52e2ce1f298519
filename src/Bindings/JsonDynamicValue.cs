/*
 * Exposes a System.Text.Json element to dynamic binding code. Wrap keeps objects and arrays
 * wrapped and unwraps scalars to a CLR string, decimal or double, bool or null. The DynamicObject
 * overrides resolve member access, indexing and a few LINQ-style calls, and each child they return
 * is passed through Wrap, so navigation stays dynamic at every depth. A missing member or index
 * yields null instead of a binder error, and conversion and ToString fall back to
 * BindingEvaluator.JsonToString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;

namespace NetReporter.Bindings
{
	internal sealed class JsonDynamicValue : DynamicObject, IEnumerable<object>
	{
		public JsonElement Element { get; }

		public JsonDynamicValue(JsonElement element)
		{
			Element = element;
		}

		public static object Wrap(JsonElement element)
		{
			// Numbers prefer decimal for exact formatting; a value beyond decimal range, such as
			// 1e300, falls back to double.
			return element.ValueKind switch
			{
				JsonValueKind.Object => new JsonDynamicValue(element),
				JsonValueKind.Array => new JsonDynamicValue(element),
				JsonValueKind.String => element.GetString(),
				JsonValueKind.Number => element.TryGetDecimal(out var dec) ? dec : element.GetDouble(),
				JsonValueKind.True => true,
				JsonValueKind.False => false,
				JsonValueKind.Null => null,
				JsonValueKind.Undefined => null,
				_ => new JsonDynamicValue(element)
			};
		}

		public override bool TryGetMember(GetMemberBinder binder, out object? result)
		{
			// Count is checked only on arrays, so an object that has its own "Count" property
			// still resolves through the property lookup below.
			if (string.Equals(binder.Name, "Count", StringComparison.OrdinalIgnoreCase)
				&& Element.ValueKind == JsonValueKind.Array)
			{
				result = Element.GetArrayLength();
				return true;
			}

			if (Element.ValueKind == JsonValueKind.Object && Element.TryGetProperty(binder.Name, out var prop))
			{
				result = Wrap(prop);
				return true;
			}

			// Returning true with a null result makes an unknown member evaluate to null instead
			// of making the runtime binder throw.
			result = null;
			return true;
		}

		public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object? result)
		{
			// Only a single int index on an array matches; the linear walk returns the third item
			// for index 2, while a negative or too-large index never matches and yields null.
			if (indexes.Length == 1 && indexes[0] is int i && Element.ValueKind == JsonValueKind.Array)
			{
				int cur = 0;
				foreach (var item in Element.EnumerateArray())
				{
					if (cur == i)
					{
						result = Wrap(item);
						return true;
					}
					cur++;
				}
			}
			result = null;
			return true;
		}

		public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
		{
			result = null;
			// Calls with arguments are declined by returning false, leaving the runtime binder to
			// report the call as unresolved.
			if (args is not null && args.Length > 0) return false;

			switch (binder.Name)
			{
				case nameof(Count):
					result = Count();
					return true;
				case nameof(Enumerable.Any):
					result = Count() > 0;
					return true;
				case nameof(Enumerable.First):
				case nameof(Enumerable.FirstOrDefault):
				case nameof(Enumerable.Last):
				case nameof(Enumerable.LastOrDefault):
					{
						// LastOrDefault sets both flags; on an empty array or a non-array element
						// it returns true with result still null, while First and Last throw as
						// Enumerable does.
						var allowDefault = binder.Name.EndsWith("OrDefault", StringComparison.Ordinal);
						var isLast = binder.Name.StartsWith("Last", StringComparison.Ordinal);
						var count = Element.ValueKind == JsonValueKind.Array ? Element.GetArrayLength() : 0;
						if (count == 0)
						{
							if (!allowDefault)
								throw new InvalidOperationException("Sequence contains no elements");
							return true; // null
						}
						var idx = isLast ? count - 1 : 0;
						result = Wrap(Element[idx]);
						return true;
					}
			}
			return false;
		}

		public IEnumerator<object> GetEnumerator()
		{
			if (Element.ValueKind == JsonValueKind.Array)
			{
				foreach (var item in Element.EnumerateArray())
					yield return Wrap(item);
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Non-array elements count as zero, so Any() is false for objects and scalars.
		/// </summary>
		public int Count()
		{
			return Element.ValueKind == JsonValueKind.Array ? Element.GetArrayLength() : 0;
		}

		public override bool TryConvert(ConvertBinder binder, out object? result)
		{
			// Exceptions from the typed getters are swallowed, so a mismatch, such as a string
			// element requested as int, ends in the string fallback below.
			try
			{
				if (binder.Type == typeof(string))
				{
					result = BindingEvaluator.JsonToString(Element);
					return true;
				}
				if (binder.Type == typeof(bool))
				{
					if (Element.ValueKind == JsonValueKind.True) { result = true; return true; }
					if (Element.ValueKind == JsonValueKind.False) { result = false; return true; }
				}
				if (binder.Type == typeof(int))
				{
					if (Element.TryGetInt32(out var v)) { result = v; return true; }
				}
				if (binder.Type == typeof(long))
				{
					if (Element.TryGetInt64(out var v)) { result = v; return true; }
				}
				if (binder.Type == typeof(decimal))
				{
					if (Element.TryGetDecimal(out var v)) { result = v; return true; }
				}
				if (binder.Type == typeof(double))
				{
					if (Element.TryGetDouble(out var v)) { result = v; return true; }
				}
			}
			catch { }

			result = BindingEvaluator.JsonToString(Element);
			return true;
		}

		public override string ToString() => BindingEvaluator.JsonToString(Element);
	}
}
