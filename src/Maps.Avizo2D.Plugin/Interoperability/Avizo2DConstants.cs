/*
 * Gathers the plugin's shared constants: product name, file extension, default unit and instance
 * version, user messages and feature-flag groups. Each of the three feature groups combines the
 * acquisition, post-acquisition and image-layer variants of one input mode, so a single mask
 * covers all three processing contexts. The nested class holds the tooltip texts for the
 * measure-group list.
 */
using Fei.Types;
using System;
using System.Collections.Generic;

namespace Maps.Avizo2D.Plugin.Interoperability
{
	/// <summary>
	/// Avizo2D commons constants
	/// </summary>
	public class Avizo2DConstants
	{
		/// <summary>
		/// Guid for Amira-Avizo result layer.
		/// </summary>
		public static readonly Guid ResultLayerPluginGuid = new Guid("{716C1DD3-03C5-4BE9-B0AE-62379FF96168}");

		public const string ProductName = "Amira-Avizo2D";

		public const string FileExtension = ".a2d";

		public const char SeparatorAnalysisFields = ';';

		public static LinearUnit DefaultUnit = LinearUnit.Micrometers;

		public static readonly IList<string> AOIMeasures = new List<string>()
		{
			"standard shape analysis"
		};

		public static readonly Avizo2DInstanceVersions DefaultInstanceVersion = Avizo2DInstanceVersions.APW;

		public static readonly string ConnectivityDisabledMessage = ProductName + " connectivity is not configured.";

		public static readonly string ConnectivityFailedMessage = "Could not establish connection with Analyzer for MAPS.";

		/// <summary>
		/// Combines the three single-input recipe processing flags; a test such as HasFeatureOption
		/// with this mask is true when any one of them is set.
		/// </summary>
		public static Avizo2DFeatureOptions SingleInputFeatureOptions = Avizo2DFeatureOptions.RecipeProcessingAcquisition_SingleInput
			| Avizo2DFeatureOptions.RecipeProcessingPostAcq_SingleInput
			| Avizo2DFeatureOptions.RecipeProcessingImgLayer_SingleInput;

		public static Avizo2DFeatureOptions MultipleInputFeatureOptions = Avizo2DFeatureOptions.RecipeProcessingAcquisition_MultiInput
			| Avizo2DFeatureOptions.RecipeProcessingPostAcq_MultiInput
			| Avizo2DFeatureOptions.RecipeProcessingImgLayer_MultiInput;

		public static Avizo2DFeatureOptions CombinedMeasureFeatureOptions = Avizo2DFeatureOptions.RecipeProcessingAcquisition_CombinedCSV
			| Avizo2DFeatureOptions.RecipeProcessingPostAcq_CombinedCSV
			| Avizo2DFeatureOptions.RecipeProcessingImgLayer_CombinedCSV;

		public const string NoneMeasureGroup = "None";

		/// <summary>
		/// Tooltip texts for the measure-group list; the non-const texts are built from ProductName
		/// when the class is initialized.
		/// </summary>
		public class MeasureGroupTooltip
		{
			public const string CannotReload = "Cannot update the measure list during recipe processing";

			public static readonly string RetrieveInProgress = "Currently retrieving measure list from " + ProductName;

			public static readonly string DefaultList = "List of measure groups defined in " + ProductName;

			public static readonly string DefaultReload = "Retrieve the measure groups list from " + ProductName;

			public static readonly string NotAvailable = "Cannot retrieve the measure groups list with current " + ProductName + " settings";
		}
	}
}
