/*
 * Provides extension helpers that intersect feature-flag sets and decide whether an application
 * Version meets a requirement string such as ">=2.3". Supports splits that string with GetVersion
 * and GetSign, compares the versions, and chooses the outcome by the operator. Every parse or
 * comparison failure is logged and rethrown as ArgumentException, so callers handle one exception
 * type.
 */
using Maps.Avizo2D.Plugin.Properties;
using System;
using System.Text.RegularExpressions;
using Maps.Common.Extensions;

namespace Maps.Avizo2D.Plugin.Interoperability
{
	public static class Avizo2DExtensions
	{
		static readonly Regex regexVersion = new Regex(@"([0-9]+\.[0-9]+(?:\.[0-9]+)?)", RegexOptions.Compiled);

		const string operatorPattern = @"(=|[><]=?)";

		/// <summary>
		/// "&lt;=" gives one match because =? is greedy, while "==" gives two matches and a string
		/// with no operator gives none; GetSign rejects both.
		/// </summary>
		static readonly Regex regexOperator = new Regex(operatorPattern, RegexOptions.Compiled);

		const string versionNumberPattern = @"([0-9]+\.[0-9]+(?:\.[0-9]+)?)";

		/// <summary>
		/// Get common features options between recipe features options and Avizo version.
		/// </summary>
		public static Avizo2DFeatureOptions GetCommonFeatureOptions(this Avizo2DFeatureOptions inputFeatureOptions, Avizo2DFeatureOptions expectedFeatureOptions)
		{
			var commonOptions = Avizo2DFeatureOptions.None;

			// Walks each defined enum value and keeps those set in both masks. HasFlag(None) is
			// always true, but OR-ing zero changes nothing. Bits with no named value are dropped.
			foreach (Avizo2DFeatureOptions option in Enum.GetValues(typeof(Avizo2DFeatureOptions)))
			{
				if (expectedFeatureOptions.HasFlag(option) && inputFeatureOptions.HasFlag(option))
				{
					commonOptions |= option;
				}
			}

			return commonOptions;
		}

		/// <summary>
		/// Verify if a specific version of Amira-Avizo2D supports its current running version.
		/// </summary>
		public static bool Supports(this Avizo2DVersions selectedVersion, Version appVersion)
		{
			return Supports(selectedVersion.GetDescription(), appVersion);
		}

		/// <summary>
		/// Verify if Avizo2D version matches with an expected version.
		/// </summary>
		internal static bool Supports(this string supportsVersion, Version appVersion)
		{
			try
			{
				// Only the sign of result matters: appVersion 2.4 against ">=2.3" gives a positive
				// value, so the result is true. Version treats a missing build as lower than zero,
				// so 2.3.0 against "=2.3" is false.
				var result = appVersion.CompareTo(supportsVersion.GetVersion());

				var comparisonSign = supportsVersion.GetSign();
				switch (comparisonSign)
				{
					case "=":
						return result == 0;

					case ">":
						return result > 0;

					case ">=":
						return result >= 0;

					case "<":
						return result < 0;

					case "<=":
						return result <= 0;

					default:
						throw new InvalidOperationException($"The operator \"{comparisonSign}\" is not supported.");
				}
			}
			catch (Exception ex)
			{
				// Failures from GetVersion or GetSign are already logged inside those methods, so
				// one bad string is logged twice.
				var logMsg = $"Supports versions verification failed with parameters \"{supportsVersion}\" and \"{appVersion}\".";
				Log.Error(logMsg, ex);
				throw new ArgumentException(logMsg, ex);
			}
		}

		/// <summary>
		/// Get version from string parameter.
		/// </summary>
		/// <param name="versionToParse">String which contains the expected version</param>
		public static Version GetVersion(this string versionToParse)
		{
			try
			{
				var versionMatches = regexVersion.Matches(versionToParse);

				// Exactly one version must appear: "2.3 to 2.4" yields two matches and "v2" yields
				// none, and both are rejected.
				if (versionMatches.Count != 1 || !versionMatches[0].Success)
				{
					throw new ArgumentException($"Parameter \"{versionToParse}\" does not match with version format.");
				}

				return new Version(versionMatches[0].Value);
			}
			catch (Exception ex)
			{
				var logMsg = $"Cannot retrieve version from parameter \"{versionToParse}\".";
				Log.Error(logMsg, ex);
				throw new ArgumentException(logMsg, ex);
			}
		}

		/// <summary>
		/// Get sign objects from a string.
		/// </summary>
		public static string GetSign(this string signToParse)
		{
			try
			{
				var operatorMatches = regexOperator.Matches(signToParse);

				if (operatorMatches.Count != 1 || !operatorMatches[0].Success)
				{
					throw new ArgumentException($"Parameter \"{signToParse}\" does not match with expected sign format.");
				}

				return operatorMatches[0].Value;
			}
			catch (Exception ex)
			{
				var logMsg = $"Cannot retrieve sign from parameter \"{signToParse}\".";
				Log.Error(logMsg, ex);
				throw new ArgumentException(logMsg, ex);
			}
		}
	}
}
