namespace App.Core.Extensions
{
    public static class HttpMethodExtensions
    {
        public static HttpMethod ToHttpMethod(this string method)
        {
            return HttpMethod.Parse(method);
        }
    }
}
