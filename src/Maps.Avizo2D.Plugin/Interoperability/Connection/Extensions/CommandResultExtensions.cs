/*
 * Turns a measure-list command result into the list offered for selection, always headed by the
 * "none" measure group.
 */
using Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces;
using System.Collections.Generic;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection.Extensions
{
    public static class CommandResultExtensions
    {
        public static IList<string> ToMeasureListFormat(this ICommandResult<IList<string>> recipeMeasureListResult)
        {
            List<string> resultList;
            // On success the reply is copied, so inserting at index 0 leaves the result's own list
            // untouched. For example ["Basic Analysis", "Custom"] becomes [None, "Basic Analysis",
            // "Custom"]. Any other status falls back to the fixed list below.
            if (recipeMeasureListResult.Status == CommandStatus.Success)
            {
                resultList = new List<string>(recipeMeasureListResult.ResultObject);
                resultList.Insert(0, Avizo2DConstants.NoneMeasureGroup);
            }
            else
            {
                resultList = GetDefaultRecipeMeasureList();
            }

            return resultList;
        }

        private static List<string> GetDefaultRecipeMeasureList()
        {
            return new List<string>
            {
                Avizo2DConstants.NoneMeasureGroup,
                "Area Fraction Analysis",
                "Basic Analysis",
                "Custom",
                "Particles/Pores Analysis",
                "Standard Shape Analysis",
                "Weighted Shape Analysis"
            };
        }
    }
}
