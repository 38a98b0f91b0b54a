/*
 * Parses the reply text as an integer; on failure the previous ResultObject is kept and the status
 * becomes Fail.
 */
namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
    public class IntResult : CommandResultBase<int?>
    {
        public override int? ResultObject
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
            // int.TryParse allows leading and trailing whitespace, so "42\n" gives 42, while "4.2"
            // or null fails.
            if (int.TryParse(ResultMessage, out int result))
            {
                ResultObject = result;
                Status = CommandStatus.Success;
            }
            else
            {
                ErrorMessage = $"Cannot parse {ResultMessage} as integer.";
                Status = CommandStatus.Fail;
            }
        }
    }
}
