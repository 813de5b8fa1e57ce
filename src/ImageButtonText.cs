/*
 * Fixed captions for the set-image and remove-image buttons.
 */
using Welralix.Cayra.Controls;
namespace Welralix.Cayra
{
	internal struct ImageButtonText
	{
		public const string Remove = "Remove image";
		public const string Set = "Set image...";
	}
}
