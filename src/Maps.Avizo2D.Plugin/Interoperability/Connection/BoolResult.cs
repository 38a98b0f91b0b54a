/*
 * Command result that reads the reply text as a nullable boolean and records success or failure in
 * Status instead of throwing.
 */
using Maps.Common.Extensions;
using System;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
	/// <summary>
	/// Command result holding a boolean value.
	/// </summary>
	public class BoolResult : CommandResultBase<bool?>
	{
		/// <summary>
		/// Boolean result object.
		/// </summary>
		public override bool? ResultObject
		{
			get => resultObject;
			protected set
			{
				if (value != resultObject)
				{
					resultObject = value;
					OnPropertyChanged(nameof(this.ResultObject));
				}
			}
		}

		protected override void Converter()
		{
			try
			{
				// Trimming removes surrounding whitespace or newlines from the reply; any
				// exception from the conversion becomes the ErrorMessage with Fail status.
				ResultObject = ResultMessage.Trim().ToBoolean();
				Status = CommandStatus.Success;
			}
			catch (Exception ex)
			{
				ErrorMessage = ex.Message;
				Status = CommandStatus.Fail;
			}
		}
	}
}
