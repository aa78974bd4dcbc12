using System;

namespace PriviTo.Abstractions;

/// <summary>
/// Indicates that marked parameter should be string literal matching some other parameter name.
/// </summary>
/// <example>
/// <code>
/// void Foo(string param)
/// {
///   if (param == null)
///     throw new ArgumentNullException("par"); // Warning: Cannot resolve symbol
/// }
/// </code>
/// </example>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class InvokerParameterNameAttribute : Attribute
{ }
