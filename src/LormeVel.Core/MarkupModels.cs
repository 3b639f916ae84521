/*
 * Declares two plain enumerations: the kinds of page markup and three text alignments.
 */
namespace LormeVel.Core;

public enum MarkupKind { Text, Cover, Highlight, Arrow, Frame, Symbol, Signature, FormText, FormCheck, FormRadio, FormCombo, FormList }
public enum MarkupAlignment { Left, Center, Right }
