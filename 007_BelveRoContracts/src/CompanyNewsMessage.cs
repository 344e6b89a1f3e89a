/*
 * Holds one company news feed line with its UTC timestamp.
 */
using System;

namespace BelveRo.Contracts;

public sealed record CompanyNewsMessage(string Line, DateTime AtUtc);
