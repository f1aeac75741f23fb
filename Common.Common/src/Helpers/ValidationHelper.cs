/*
 * Checks an object against its data-annotation attributes and returns a pass flag with the
 * collected `ValidationResult` entries.
 */
using Common.Common.Generics;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Common.Common.Helpers
{
    public class ValidationHelper : Singleton<ValidationHelper>
    {
        public (bool result, List<ValidationResult> errorList) IsValid(object dto)
        {
            List<ValidationResult> validationResult = new List<ValidationResult>();
            try
            {
                ValidationContext context = new ValidationContext(dto);
                // Passing true checks every validation attribute on the properties, not only
                // `[Required]`.
                bool result = Validator.TryValidateObject(dto, context, validationResult, true);
                if (result == false)
                {
                    return (result, validationResult);
                }
            }
            catch (Exception ex)
            {
                // For a null `dto`, creating the `ValidationContext` throws; that and any other
                // exception become one result carrying the exception message.
                validationResult.Add(new ValidationResult(ex.Message));
                return (false, validationResult);
            }

            return (true, validationResult);
        }
    }
}
