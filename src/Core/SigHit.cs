/*
 * Declares SigHit: an offset plus Kind and Info strings.
 */
namespace RatownikDanych.Core
{
    public class SigHit { public long Offset; public string Kind, Info; }
}
