/*
 * Holds a profile's name, its path and a default flag. The setters assign only when the value
 * differs, which has no other effect here.
 */
namespace eValidatorWorkstation
{
    public class ProfileInfo
    {
        private string _name; public string Name { get { return _name; } set { if (value != _name) { _name = value; } } } 
        private string _path; public string Path { get { return _path; } set { if (value != _path) { _path = value; } } }
        public bool IsDefault { get; set; }
 

        public ProfileInfo(string name, string path, bool isDefault)
        {
            _name = name;
            _path = path;
            IsDefault = isDefault;
        }
    }
}
