/*
 * Validates a DAISY book folder. The only rule is that a file named ncc.html exists directly in
 * the container's base path; if it is missing, a message is recorded through appendLastError.
 */
using System;

using System.IO;

namespace DaisyImlxConverter
{
    public class DaisyValidator : Validator
    {
        public Container target;

        /// <summary>
        /// Builds a Container from the path and validates it in one call, without exposing the
        /// validator or its errors.
        /// </summary>
        public static Boolean ValidateWithPath(String path) {
            Container c = new Container(path);

            DaisyValidator v = new DaisyValidator(c);

            return v.validate();
        }

        public DaisyValidator(Container _target)
        {
            this.target = _target;
        }

        public override bool validate()
        {
            if (!this.isExistNcc()) {
                this.appendLastError("ncc.html file not exists");
                return false;
            }

            return true;
        }

        public bool isExistNcc()
        {
            String path = Path.Combine(target.basePath, "ncc.html" );
            return File.Exists(path);
        }
    }
}
