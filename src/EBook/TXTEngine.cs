
/*
 * Abstract TXT engine that adds no members to BaseEngine.
 */
namespace Com.ZalnoVel.Service.EBook
{
    public abstract class TXTEngine : BaseEngine
    {
    }
}
