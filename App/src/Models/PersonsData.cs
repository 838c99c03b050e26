/*
 * Record pairing a list of Person entries with a list of category names.
 */
using System.Collections.Generic;

namespace App.Models
{
    public record PersonsData(List<Person> Persons, List<string> Categories);
}
