/*
 * Code types, each with an icon class string in EnumMember; Barcode and Code128 share the same
 * icon.
 */
using System.Runtime.Serialization;

namespace MultiTables.Enums {
    public enum MatrixCodeType {
        [EnumMember(Value = "fa-solid fa-qrcode")] QRCode,
        [EnumMember(Value = "fa-solid fa-barcode")] Barcode,
        [EnumMember(Value = "fa-solid fa-barcode")] Code128,
        [EnumMember(Value = "fa-regular fa-chart-bar")] DataMatrix
    }
}
