/*
 * Holds the backend settings used for notification registration. The static constructor runs after
 * the field initializers, so its values replace theirs, and the endpoint becomes
 * DataStructure.WebDalrodexOnlineUrl with /api/v2/ appended.
 */
namespace ZennoRa
{
    public static class Config
    {
        public static string ApiKey = "API_KEY";

        public static string BackendServiceEndpoint = "BACKEND_SERVICE_ENDPOINT";

        static Config()
        {
            ApiKey = "<your_api_key>";
            BackendServiceEndpoint = DataStructure.WebDalrodexOnlineUrl + "/api/v2/";
        }
    }
}
