/*
 * Feature pairs a type or method reference name with an optional error message. FeatureChecks
 * supplies defaults that subclasses can override: no features to check, system assemblies not
 * ignored, and System.Windows.Forms.dll flagged as a warning assembly.
 */
using NiceIO;
using System;
using System.Collections.Generic;

namespace PlayerBuildProgramLibrary
{
    public class Feature
    {
        public Feature(string name)
        {
            referenceName = name;
        }

        public Feature(string name, string error)
        {
            referenceName = name;
            errorMessage = error;
        }

        public string referenceName;
        public string errorMessage;
    }

    public class FeatureChecks
    {
        public virtual bool IgnoreSystemAssemblies => false;

        public virtual bool IsWarningAssembly(NPath assembly)
        {
            return assembly.FileName == "System.Windows.Forms.dll";
        }

        public virtual IEnumerable<Feature> Features => Array.Empty<Feature>();
    }
}
