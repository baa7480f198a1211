/*
 * Request body for RestService.GetCourses, serialized to JSON, that carries a platform string and
 * the market code whose courses are wanted.
 */
namespace Client.Model.Requests
{
    public class GetCoursesRequest
    {
        public GetCoursesRequest(string platform, string market)
        {
            this.platform = platform;
            this.market = market;
        }

        public string platform { get; set; }
        public string market { get; set; }
    }
}
