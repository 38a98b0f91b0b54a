/*
 * Decides from the reply whether recipe processing finished with the expected output file.
 */
namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
    public class RecipeProcessingResult : CommandResultBase<bool?>
    {
        /// <summary>
        /// Must be set before ResultMessage, because Converter runs as soon as the message arrives.
        /// </summary>
        public string ExpectedFileExchanged { get; set; }

        public override bool? ResultObject
        {
            get => resultObject;

            protected set
            {
                if (value != resultObject)
                {
                    resultObject = value;
                    OnPropertyChanged(nameof(ResultObject));
                }
            }
        }

        protected override void Converter()
        {
            // Needs a non-blank message, a non-blank expected file, and at least one space in the
            // message; otherwise the result is Fail.
            if (!string.IsNullOrWhiteSpace(ResultMessage) && !string.IsNullOrWhiteSpace(ExpectedFileExchanged) &&
                ResultMessage.Split(' ').Length > 1)
            {
                // Backslash-escaped spaces in the expected name are unescaped before matching.
                // With expected "out\ 1.tif", the reply "OK out 1.tif" gives true. Status is
                // Success even when the outcome is false.
                ResultObject = ResultMessage.StartsWith("OK") &&
                               ResultMessage.Trim().EndsWith(ExpectedFileExchanged.Replace("\\ ", " "));
                Status = CommandStatus.Success;
            }
            else
            {
                ErrorMessage = "Could not determinate end of recipe processing.";
                Status = CommandStatus.Fail;
            }
        }
    }
}
