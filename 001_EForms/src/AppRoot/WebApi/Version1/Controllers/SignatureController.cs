/*
 * Turns a posted signature description into PNG data URIs through ElectronicSignatureFactory: a
 * thumbnail, the full-size image, or one thumbnail for each font. Each action first gives a null
 * SignatureType or TypeFont the enum's default value. It then builds a signature model from the
 * posted type, name, font and data URL, and returns a new SignatureDC that holds only the
 * requested output. The controller has no fields, so no state is shared between calls.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Factories;
using QuaraZo.EntityModels.Repositories;
using E_Forms.WebApi.Version1.DataContracts;
using QuaraZo.SharedServices.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace E_Forms.WebApi.Version1.Controllers
{
    public class SignatureController : ApiController
    {
        /// <summary>
        /// To generate the png datauri for signature thumbnail
        /// </summary>
        [HttpPost]
        [Route("webapi/v{version}/signature/thumbnail")]
        public SignatureDC GenerateSignatureThumbnail([FromBody] SignatureDC sig)
        {
            // SignatureType and TypeFont may arrive null, and the casts into CreateSignature need
            // a value, so each null becomes the enum's zero value.
            if (sig.SignatureType == null)
                sig.SignatureType = default(SignatureType);
            if (sig.TypeFont == null)
                sig.TypeFont = default(SignatureFont);
            var modelPrefill = ElectronicSignatureFactory.Current.CreateSignature((SignatureType)sig.SignatureType, sig.TypeName, (SignatureFont)sig.TypeFont, sig.DataUrl, null);
            // Only Thumbnail is filled in, so every other member of the returned contract keeps
            // its default.
            return new SignatureDC()
            {
                Thumbnail = modelPrefill.GenerateThumbnail()
            };
        }

        /// <summary>
        /// To generate the image png datauri for fullsize signature
        /// </summary>
        [HttpPost]
        [Route("webapi/v{version}/signature/fullsize")]
        public SignatureDC GenerateSignature([FromBody] SignatureDC sig)
        {
            if (sig.SignatureType == null)
                sig.SignatureType = default(SignatureType);
            if (sig.TypeFont == null)
                sig.TypeFont = default(SignatureFont);
            var modelPrefill = ElectronicSignatureFactory.Current.CreateSignature((SignatureType)sig.SignatureType, sig.TypeName, (SignatureFont)sig.TypeFont, sig.DataUrl, null);
            // The full-size result is the model's own data_url, not a generated thumbnail.
            return new SignatureDC()
            {
                DataUrl = modelPrefill.data_url
            };
        }

        /// <summary>
        /// To generate the png datauri for previewing a signature with different fonts
        /// </summary>
        [HttpPost]
        [Route("webapi/v{version}/signature/fonts")]
        public SignatureDC PreviewSignatureAndFonts([FromBody] SignatureDC sig)
        {
            if (sig.SignatureType == null)
                sig.SignatureType = default(SignatureType);
            if (sig.TypeFont == null)
                sig.TypeFont = default(SignatureFont);

            var factory = ElectronicSignatureFactory.Current;
            var uriList = new List<string>();
            // Enum.GetValues returns every SignatureFont value sorted by its underlying number, so
            // FontThumbnailList entries follow that order.
            var allFonts = Enum.GetValues(typeof(SignatureFont)) as SignatureFont[];
            foreach (var f in allFonts)
            {
                // The posted type, name and data URL are rendered once with each font f in turn.
                var elsig = factory.CreateSignature((SignatureType)sig.SignatureType, sig.TypeName, (SignatureFont)f, sig.DataUrl, null);
                uriList.Add(elsig.GenerateThumbnail());
            }
            return new SignatureDC()
            {
                FontThumbnailList = uriList.ToArray()
            };
        }
    }
}
