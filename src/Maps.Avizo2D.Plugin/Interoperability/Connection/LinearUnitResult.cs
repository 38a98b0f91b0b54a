/*
 * Resolves the trimmed reply text to a LinearUnit.
 */
using Fei.Types;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
    public class LinearUnitResult : CommandResultBase<LinearUnit>
    {
        public override LinearUnit ResultObject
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
            // A null from the lookup is treated as an unknown unit. Success is reported only when
            // a unit was found, and the error text quotes the untrimmed message.
            ResultObject = UnitDefinition.Find<LinearUnit>(ResultMessage.Trim());

            if (ResultObject == null)
            {
                ErrorMessage = $"Cannot convert {ResultMessage} to LinearUnit";
                Status = CommandStatus.Fail;
            }
            else
            {
                Status = CommandStatus.Success;
            }
        }
    }
}
