/*
 * Base for input validators: validate reports pass or fail, and failure messages accumulate in
 * lastErrors, which stays null until the first appendLastError.
 */
using System.Collections.Generic;

namespace DaisyImlxConverter
{
    public abstract class Validator
    {
        public abstract bool validate();

        // lastErrors
        public List<string> lastErrors;

        public void appendLastError(string message) {
            if (lastErrors == null) {
                lastErrors = new List<string>();
            }
            lastErrors.Add(message);
        }
    }
}
