/*
 * Describes a resource by path, file name and extension. The one-argument constructor derives Name
 * from the text after the last '/' and Suffix from the text after the last '.'. With no '/' at
 * all, LastIndexOf gives -1, so Name's start index is 0.
 */
namespace NorteNor.FormBuilder
{
    public class ResourceEntity
    {
        public string Name { get; set; }
        public string Resource { get; set; }
        public string Suffix { get; set; }
        public ResourceEntity(string _Name, string _Resource, string _Suffix)
        {
            Name = _Name;
            Resource = _Resource;
            Suffix = _Suffix;
        }


        public ResourceEntity(string _Resource)
        {
            Resource = _Resource;
            Name = Resource.Sub(Resource.LastIndexOf("/") + 1, Resource.Length);
            Suffix = Resource.Sub(Resource.LastIndexOf(".") + 1, Resource.Length);
        }

        public ResourceEntity() { }
    }
}
