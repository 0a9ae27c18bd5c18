/*
 * Pairs a granted option code with its value string.
 */
namespace LorbeFen.Licensing;

public record OptionAccordee(string OptionCode, string Valeur);
