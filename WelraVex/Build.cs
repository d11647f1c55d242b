/*
 * Exposes the build time as a fixed UTC timestamp and as the same moment in local time.
 */
using System;

namespace WelraVex
{
	public static class Build
	{
		public static readonly DateTimeOffset BuildDateUtc = new(new DateTime(638693789170741259L, DateTimeKind.Utc));
		public static readonly DateTime BuildDate = BuildDateUtc.LocalDateTime;
	}
}
