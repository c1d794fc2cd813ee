/*
 * Five operating modes that IRadio can get or set.
 */
namespace qrvCAT.Models;

public enum RadioMode
{
    LSB,
    USB,
    CW,
    AM,
    FM
}
