/*
 * Records which known features the features-checked files report and answers lookups against that
 * record. The constructor reads each existing file line by line and throws on any name not among
 * allFeatures. It maps each accepted name to the names of the files that listed it. Both IsUsed
 * overloads also throw for names that are not known.
 */
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public class FeatureValidator
    {
        private HashSet<Feature> m_AllFeatures; // There shouldnt be duplicated features
        /// <summary>
        /// Values hold the names of the features-checked files that listed the feature, not the
        /// assembly paths themselves.
        /// </summary>
        private Dictionary<string, HashSet<string>> m_UsedFeatures; // used Feature -> List of assemblies

        public FeatureValidator(IEnumerable<Feature> allFeatures, IEnumerable<NPath> featureCheckedFiles)
        {
            m_AllFeatures = new HashSet<Feature>(allFeatures);
            m_UsedFeatures = new Dictionary<string, HashSet<string>>();

            foreach (var file in featureCheckedFiles)
            {
                // The featureCheck file can be empty if there is no features to check
                if (!file.FileExists())
                    continue;
                
                var usedFeatures = file.ReadAllLines();
                foreach (var featureName in usedFeatures)
                {
                    if (m_AllFeatures.All(f => f.referenceName != featureName))
                        throw new System.Exception($"Found unknown feature {featureName} in file {file}, please add it.");

                    // The set is created the first time a name is seen and stored back, so a later
                    // file listing the same feature adds to it.
                    if (!m_UsedFeatures.TryGetValue(featureName, out var assemblies))
                        assemblies = new HashSet<string>();

                    assemblies.Add(file.FileName);
                    m_UsedFeatures[featureName] = assemblies;
                }
            }
        }

        public bool IsUsed(string featureName)
        {
            if (m_AllFeatures.All(f => f.referenceName != featureName))
                throw new System.Exception($"Feature {featureName} is not among all specified features, please add it.");

            return m_UsedFeatures.ContainsKey(featureName);
        }

        public bool IsUsed(string featureName, out IReadOnlyCollection<string> assemblies)
        {
            if (m_AllFeatures.All(f => f.referenceName != featureName))
                throw new System.Exception($"Feature {featureName} is not among all specified features, please add it.");
            
            if (m_UsedFeatures.ContainsKey(featureName))
            {
                assemblies = m_UsedFeatures[featureName];
                return true;
            }

            // assemblies is null whenever the feature is unused.
            assemblies = null;
            return false;
        }
    }
}
