/*
 * Licence types carry fixed numbers that don't follow declaration order, and zero names none.
 */
using System.Security.Cryptography;
using SequenceByRalleLix.Common;
using System.Windows;

namespace SequenceByRalleLix.Services;

public enum LicenseType { Education = 5, Standard = 3, Premium = 4, Business = 2, School = 1 }

public enum LicenseStatus { Trial, Expired, Licensed }
