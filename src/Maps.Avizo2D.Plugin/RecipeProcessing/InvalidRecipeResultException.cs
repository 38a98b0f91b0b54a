/*
 * Exception type that carries only a message, for invalid recipe results.
 */
using System;

namespace Maps.Avizo2D.Plugin.RecipeProcessing
{
    public class InvalidRecipeResultException : Exception
    {
        public InvalidRecipeResultException(string message) : base(message)
        {
        }
    }
}
