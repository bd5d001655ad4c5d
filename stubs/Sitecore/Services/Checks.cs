// Stand-in for small Sitecore checks: whether an item has presentation
// (Sitecore.Pipelines.HasPresentation), the item name validator (Sitecore.Data.Validators) and
// Sitecore's exception for a bad name (Sitecore.Exceptions).
using System.Text.RegularExpressions;
using Sitecore.Data.Items;

namespace Sitecore.Pipelines.HasPresentation
{
    public static class HasPresentationPipeline
    {
        /// <summary>True when the item (or its standard values) sets a layout: shared or final renderings.</summary>
        public static bool Run(Item item)
        {
            return item != null && (!string.IsNullOrWhiteSpace(item["__Renderings"]) || !string.IsNullOrWhiteSpace(item["__Final Renderings"]));
        }
    }
}

namespace Sitecore.Exceptions
{
    // src only imports this namespace.
    public class InvalidItemNameException : System.Exception
    {
        public InvalidItemNameException(string message) : base(message)
        {
        }
    }
}

namespace Sitecore.Data.Validators
{
    public enum ValidatorResult
    {
        Valid,
        Error
    }
}

namespace Sitecore.Data.Validators.ItemValidators
{
    /// <summary>Checks a new item name against the ItemNameValidation pattern and MaxItemNameLength settings.</summary>
    public static class ItemNameValidator
    {
        public static ValidatorResult Evaluate(string name, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                message = "An item name cannot be blank.";
            }
            else if (name.Length > Configuration.Settings.MaxItemNameLength)
            {
                message = string.Format("An item name must be {0} characters or fewer.", Configuration.Settings.MaxItemNameLength);
            }
            else if (!Regex.IsMatch(name, Configuration.Settings.ItemNameValidation))
            {
                message = string.Format("'{0}' is not a valid name.", name);
            }
            return message == null ? ValidatorResult.Valid : ValidatorResult.Error;
        }
    }
}
