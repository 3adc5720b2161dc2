/*
 * Carries the inputs of one image-processing job: chosen menu, captured photos, output path,
 * filter, text and barcode, with preview and resize flags, resizing being off by default.
 */
using SelfUI.Enums;
using System.Collections.Generic;

namespace SelfUI.Models
{
    public class ImageProcessRequest
    {
        public MenuModel SelectedMenu { get; set; }
        public List<CapturedModel> Captureds { get; set; }        
        public string OutputPath { get; set; }
        public bool IsPreview { get; set; }
        public string Text { get; set; }
        public bool IsResize { get; set; } = false;
        public System.Guid ImageId { get; set; }
        public FILTER_TYPES FilterType { get; set; }
        public string Barcode { get; set; }
    }
}
