/*
 * Marker class naming the Ris localization resource for ABP localization.
 */
using Volo.Abp.Localization;

namespace Melteria.Ris.Localization;

[LocalizationResourceName("Ris")]
public class RisResource
{
}
