/*
 * Kinds of action on an order, numbered explicitly from 0 to 8.
 */
namespace Melteria.Ris.Enums;

public enum OrderActionType
{
    Create = 0,
    Edit = 1,
    EditAttachment = 2,
    EditMedicalAttachment = 3,
    ProviderExtraInputChage = 4,
    AddServices = 5,
    Pay = 6,
    Cancel = 7,
    Other = 8
}
