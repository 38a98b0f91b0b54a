/*
 * Parses the reply text into a Version through the GetVersion string extension.
 */
using System;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
    public class VersionResult : CommandResultBase<Version>
    {
        public override Version ResultObject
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
                // Any exception from the extension, including on a null message, is caught and
                // reported as Fail with its message.
                ResultObject = ResultMessage.GetVersion();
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
