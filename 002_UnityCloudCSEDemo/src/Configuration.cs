namespace Unity.Cloud.CSEDemo.Configuration
{
    // The namespace of the demo's configuration; the files that import it use nothing from it yet.
}
