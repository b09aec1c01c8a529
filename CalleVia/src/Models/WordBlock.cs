/*
 * Declares an empty abstract record that serves as the base type for document blocks.
 */
namespace CalleVia.Models;

public abstract record WordBlock;
