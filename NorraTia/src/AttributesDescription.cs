/*
 * Method attribute that takes a function description followed by per-parameter descriptions, each
 * of which may carry a style prefix before a colon.
 */
using System;

namespace NorraTia {
    [AttributeUsage(AttributeTargets.Method)]
    sealed class AttributesDescription : Attribute {
        private const string SPLIT = ":";
        public string FncDescription;
        private static readonly string[] EMPTY = new string[0];
        public string[] ParamDescription;
        public string[] ParamStyle;

        public AttributesDescription(params string[] descriptions) {
            if (descriptions.Length > 0) {
                FncDescription = descriptions[0];
            }

            int numberOfParams = descriptions.Length-1;
            
            // With zero or one argument, ParamStyle stays null and ParamDescription is a shared
            // empty array.
            if (numberOfParams <= 0) {
                ParamDescription = EMPTY;
                return;
            }
            ParamDescription = new string[numberOfParams];
            ParamStyle = new string[numberOfParams];
            for (int i = 0; i < numberOfParams; i++) {
                // For example, "hex: Offset" gives style "hex" and description "Offset"; any text
                // after a second colon is dropped.
                var splitDescription = descriptions[1+i].Split(SPLIT.ToCharArray());
                
                // No inline style needed
                if (splitDescription.Length == 1) {
                    // A description with no colon is stored as given, without trimming.
                    ParamDescription[i] = descriptions[i + 1];
                    ParamStyle[i] = string.Empty;
                }
                else {
                    ParamStyle[i] = splitDescription[0].Trim();
                    ParamDescription[i] = splitDescription[1].Trim();
                }
            }
        }
    }
}
