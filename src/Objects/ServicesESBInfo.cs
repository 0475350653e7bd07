/*
 * Names a service with the exchange and route used to reach it.
 */
namespace ObviVo.Objects
{
    public class ServicesESBInfo
    {
        public string ServiceName { get; set; }
        public string Exchange { get; set; }
        public string Route { get; set; }
    }
}
