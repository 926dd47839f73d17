/*
 * Empty class; UseGvData passes a null reference of it to native getters.
 */
namespace MCTP
{
    /// <summary>
    /// 實作method的Interface
    /// </summary>
    public class IEasyLanguageObject
    {
        public IEasyLanguageObject()
        { }
    }
}
