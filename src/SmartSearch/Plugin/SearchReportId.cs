/*
 * Fixed Guid that SearchPlugin reports as its only supported custom report.
 */
using System;

namespace SmartSearch.Plugin;

public static class SearchReportId
{
    public static Guid Value { get; } = new Guid("B833DE16-94A2-BA98-3AEC-9B3DDA4FBFC9");
}
