using AssemblyVersionControl;

[assembly: AssemblyVersionInfo(0, 2, 490, 0, "25-11-06", "developer@vendor.example", "Example Software Inc.")]
