/*
 * Splits the reply into measure names, sorts them, and treats the reply "-1" as a failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
    public class MeasureListResult : CommandResultBase<IList<string>>
    {
        /// <summary>
        /// Each token is either text inside braces, taken lazily up to a closing brace not preceded
        /// by a backslash, or a run of word characters, followed by optional whitespace. "{Basic
        /// Analysis} Custom" yields "Basic Analysis" and "Custom".
        /// </summary>
        private const string pattern = @"(({((?<measure>.*?)(?<!\\)})|(?<measure>[\w]+))(\s)*)";

        private static readonly Regex regexMeasure = new Regex(pattern,
                                                               RegexOptions.Compiled);

        public override IList<string> ResultObject
        {
            get => resultObject;

            protected set
            {
                // Lists are compared by reference, so every newly built list counts as a change
                // and raises ResultChanged.
                if (!value.Equals(resultObject))
                {
                    resultObject = value;
                    OnPropertyChanged(nameof(ResultObject));
                }
            }
        }

        protected override void Converter()
        {
            // Newlines are stripped first, so a reply of "-1\n" is still seen as the failure
            // marker.
            string resultString = Regex.Replace(ResultMessage, @"\n", "");
            if (resultString.Equals("-1"))
            {
                ErrorMessage = "Could not retrieve measure list.";
                Status = CommandStatus.Fail;
                return;
            }

            var results = from m in regexMeasure.Matches(resultString).Cast<Match>()
                          where m.Groups["measure"].Success
                          select m.Groups["measure"].Value;

            // Sorted with the default, culture-sensitive string comparer, so the order does not
            // depend on the reply's order.
            ResultObject = results.OrderBy(x => x).ToList();
            Status = CommandStatus.Success;
        }
    }
}
