// Stand-in for the maker's string decoder: the real one turns an id into the app's hidden text.
// This one never decodes: it gives a marker made from the id alone ("S" + id), the same for the same id.
namespace Resources
{
    public static class StringDecoder
    {
        public static string DecodeString(int id)
        {
            return "S" + id;
        }
    }
}
