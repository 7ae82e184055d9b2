// STAND-IN für die JSON-Datenverträge der Bing Maps REST Services: nur, was MainWindow (Routes) und
// OrtsInfo.ErmittleLatLong (Locations) mit DataContractJsonSerializer lesen. Jede Ressource trägt in
// "__type" ihren Vertragsnamen und diesen Namensraum, z. B.
// "Route:http://schemas.microsoft.com/search/local/ws/rest/v1".
using System.Runtime.Serialization;

namespace BingMapsRESTService.Common.JSON
{
    [DataContract]
    public class Response
    {
        [DataMember(Name = "resourceSets")]
        public ResourceSet[] ResourceSets { get; set; }
    }

    [DataContract]
    public class ResourceSet
    {
        [DataMember(Name = "resources")]
        public Resource[] Resources { get; set; }
    }

    [DataContract(Namespace = Resource.Namensraum)]
    [KnownType(typeof(Route))]
    [KnownType(typeof(Location))]
    public class Resource
    {
        public const string Namensraum = "http://schemas.microsoft.com/search/local/ws/rest/v1";
    }

    /// <summary>
    /// Route reads only distance, duration and path; routeLegs and the other route fields of a Bing
    /// Maps response are not declared here, so they are skipped when read.
    /// </summary>
    [DataContract(Namespace = Resource.Namensraum)]
    public class Route : Resource
    {
        [DataMember(Name = "travelDistance")]
        public double TravelDistance { get; set; }

        [DataMember(Name = "travelDuration")]
        public double TravelDuration { get; set; }

        [DataMember(Name = "routePath")]
        public RoutePath RoutePath { get; set; }
    }

    [DataContract]
    public class RoutePath
    {
        [DataMember(Name = "line")]
        public Line Line { get; set; }
    }

    [DataContract]
    public class Line
    {
        [DataMember(Name = "coordinates")]
        public double[][] Coordinates { get; set; }
    }

    [DataContract(Namespace = Resource.Namensraum)]
    public class Location : Resource
    {
        [DataMember(Name = "point")]
        public Point Point { get; set; }
    }

    [DataContract]
    public class Point
    {
        [DataMember(Name = "coordinates")]
        public double[] Coordinates { get; set; }
    }
}
