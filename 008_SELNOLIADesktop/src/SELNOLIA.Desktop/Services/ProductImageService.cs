/*
 * Copies an image chosen by the user into the runtime product image folder under a new unique name
 * and returns the copied file's full path. It returns an empty string when the source is blank or
 * does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SELNOLIA.Desktop.Services;

public sealed class ProductImageService
{
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".bmp"
    };

    public string SaveProductImage(string sourcePath, int productoId, string codigo)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return "";
        var extension = Path.GetExtension(sourcePath);
        if (!AllowedExtensions.Contains(extension))
            throw new InvalidOperationException("Formato de imagen no permitido. Use PNG, JPG, JPEG, WEBP o BMP.");

        Directory.CreateDirectory(RuntimePathService.ProductImagesDirectory);
        // Keeps only letters, digits, '-' and '_'. "AB 12/x" becomes "AB12x", and a code with none
        // of these falls back to "producto".
        var safeCode = new string((codigo ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
        if (string.IsNullOrWhiteSpace(safeCode)) safeCode = "producto";
        // Product 7, code "AB12x" and source ".JPG" give "7_AB12x_" plus 32 hex digits plus
        // ".jpg". The GUID keeps names distinct, so the copy without overwrite does not collide.
        var fileName = $"{productoId}_{safeCode}_{Guid.NewGuid():N}{extension.ToLowerInvariant()}";
        var target = Path.Combine(RuntimePathService.ProductImagesDirectory, fileName);
        File.Copy(sourcePath, target, overwrite: false);
        return target;
    }
}
