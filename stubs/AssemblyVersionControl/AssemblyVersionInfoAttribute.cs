// Stand-in for the maker's versioning package AssemblyVersionControl, which no registry serves:
// the attribute that AssemblyInfo.cs of the library puts on its assembly, keeping what it is given.
using System;

namespace AssemblyVersionControl;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AssemblyVersionInfoAttribute : Attribute
{
    public AssemblyVersionInfoAttribute(int major, int minor, int build, int revision, string date, string author, string company)
    {
        Version = new Version(major, minor, build, revision);
        Date = date;
        Author = author;
        Company = company;
    }

    public Version Version { get; }
    public string Date { get; }
    public string Author { get; }
    public string Company { get; }
}
