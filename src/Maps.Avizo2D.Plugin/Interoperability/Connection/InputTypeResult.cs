/*
 * Parses the reply text as an InputType name, ignoring case and surrounding whitespace.
 */
using System;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
    public class InputTypeResult : CommandResultBase<InputType?>
    {
        public override InputType? ResultObject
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
            try
            {
                // Enum.Parse also accepts numeric text such as "3", even when that number is not a
                // defined member. A null message or an unknown name throws, and the catch turns
                // that into Fail with the exception text.
                ResultObject = (InputType)Enum.Parse(typeof(InputType), ResultMessage.Trim(), ignoreCase: true);
                Status = CommandStatus.Success;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                Status = CommandStatus.Fail;
            }
        }
    }
}
