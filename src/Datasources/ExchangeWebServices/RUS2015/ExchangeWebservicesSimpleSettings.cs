/*
 * Settings type for the simple datasource; it adds no members to ExchangeWebservicesSettings.
 */
namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    public class ExchangeWebservicesSimpleSettings : ExchangeWebservicesSettings
    {
    }
}
