/*
 * An internal class whose only member is an empty constructor.
 */
namespace C1DataUsageCommon
{
    internal class CommonInfrastructure
    {
        public CommonInfrastructure()
        {
            
        }
    }
}
