/*
 * Version report with the platform, a self-contained flag and a major/minor/patch triple that
 * defaults to 1.0.0.
 */
namespace App.Model.Config
{
    public class VersionModel
    {
        public string? Platform { get; set; }

        public bool? SelfContained { get; set; }

        public VersionDataModel Version { get; set; } = new VersionDataModel();
    }

    public class VersionDataModel
    {
        public int Major { get; set; } = 1;

        public int Minor { get; set; }

        public int Patch { get; set; }
    }
}
