/*
 * Builds one material record from a VelneTo DocumentNode and writes it to a binary stream. The
 * main constructor first gathers a display name, a diffuse colour and an opacity from the node's
 * appearance and material categories. It then passes every property of the protein category
 * through ApplyProperty, which parses each property object once into a cached TotalPropertyInfo
 * and copies its assigned values onto this instance. After that loop the constructor settles
 * texture scales and offsets per slot, fills colours and alpha from fallbacks, and hashes the
 * result into mMaterialId. SerializeTo numbers repeated user names through a shared static table
 * and writes every field in a fixed order, and Reset clears that table and the property cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VelneTo;
using Color = Fuzor_Civil3D.Color;

namespace Fuzor_Navisworks
{
	/// <summary>
	/// Holds every setting of one material between construction and SerializeTo. Fields start at
	/// the defaults declared at the bottom of the class, and the main constructor overwrites only
	/// what the node's data supplies.
	/// </summary>
	class FuzorMaterialCommand : FuzorCommand
	{
		/// <summary>
		/// In the main constructor this is the 31-bit hash of the final settings, so two nodes
		/// whose folded settings match get the same id. When no diffuse colour is found, the
		/// constructor returns before hashing and the id stays 0.
		/// </summary>
		public uint mMaterialId { get; private set; }
		/// <summary>
		/// Name shown to the user. SerializeTo may append a count such as " (1)" to it.
		/// </summary>
		public string mNameForUser { get; private set; }
		/// <summary>
		/// The user name lowercased with the digits 0 to 9 removed, or a fixed marker for
		/// colour-named materials. It feeds CalculateHash and the light-source test, so "Brick 01"
		/// and "brick 02" both give "brick ".
		/// </summary>
		public string mNameForCompare { get; private set; }

		/// <summary>
		/// Reads the node in stages whose order matters: name and diffuse from the categories, an
		/// early exit without colour, light-source flags, protein properties through ApplyProperty,
		/// slot resolution, water alpha, fallback colours, offset conversion, and the hash last,
		/// because the hash must see every final value.
		/// </summary>
		public FuzorMaterialCommand( VelneTo.DocumentNode documentNode )
			: base( "FuzorMaterial", 0 )
		{
			// Takes the document id from the plugin's static state, so every material built while
			// that value holds shares it, and the id is folded into the hash.
			mDocumentId = FuzorPlugin.mDocumentId;
			// Treated as a line material only when the node has lines and neither triangles nor
			// points. Mixed geometry counts as a surface.
			mIsLine = documentNode.m_bHasLines && !documentNode.m_bHasTriangles && !documentNode.m_bHasPoints;

			// Kept for the later lookups of revit_Glow, revit_Color and revit_Transparency. When
			// the node has no such category these stay null and each lookup returns false.
			VelneTo.CategoryInfo revitCategory = null;
			VelneTo.CategoryInfo protienCategory = null;

			// commonName is the candidate user name and commonNameMatOrder its priority. The order
			// is 0 for any category's user name, 1 for LcOaExMaterial, 2 for LcOp3dsMaterial or
			// LcOpDwgMaterial, 3 for protein and 4 for LcRevitMaterialProperties. A higher order
			// replaces a lower one.
			string commonName = null;
			bool haveColorFromName = false;
			int commonNameMatOrder = -1;

			// The have flags record which source has already supplied a value, so later categories
			// cannot overwrite it. The geometry appearance, when present, claims both colour and
			// transparency before any category is read.
			bool haveColorFromColorPart = false;
			// Stored as opacity, not transparency, so 1 means fully opaque.
			double transparencyOverride = 1.0;
			bool haveTransparencyFromTransparencyPart = false;
			bool haveColorFromGeomPart = false;
			Color colorFromGeomPart = new Color( 1, 1, 1, 1 );
			// A part node with its own appearance wins over every material category for diffuse
			// and transparency. For example, an appearance Transparency of 0.25 gives an opacity
			// of 0.75.
			if( documentNode.m_eType == VelneTo.DocumentNodeType.DocumentNodeTypePart && documentNode.m_bHaveAppearance )
			{
				colorFromGeomPart.r = documentNode.Appearance.DiffuseColorR;
				colorFromGeomPart.g = documentNode.Appearance.DiffuseColorG;
				colorFromGeomPart.b = documentNode.Appearance.DiffuseColorB;
				haveColorFromColorPart = true;
				haveColorFromGeomPart = true;
				transparencyOverride = 1.0 - documentNode.Appearance.Transparency;
				haveTransparencyFromTransparencyPart = true;
			}

			// Categories are processed in the order returned. Ties in name priority and the choice
			// of the first complete diffuse colour both depend on that order.
			List<VelneTo.CategoryInfo> materialCategories = documentNode.GetMaterialCategories();
			foreach( VelneTo.CategoryInfo materialCategory in materialCategories )
			{
				string tempName = null;
				// If no string user name can be read, tempName is left null, which every branch
				// below treats as no name.
				if( !GetStringProperty( ref tempName, materialCategory, "LcOaSceneBaseUserName" ) )
					tempName = null;

				// Until a prioritized category has given a name, the last non-null user name seen
				// holds order 0, so a category of any kind can name the material as a fallback. An
				// empty string is accepted here but not by the prioritized cases below.
				if( !haveColorFromName && tempName != null )
				{
					commonName = tempName;
					commonNameMatOrder = 0;
				}

				// All three channels must be float properties for the colour to count. The reads
				// short-circuit left to right, so a category with a red channel but no green still
				// writes red into colorFromGeomPart while the flag stays false. A later complete
				// category then overwrites all three channels.
				if( !haveColorFromColorPart && GetFloatProperty( ref colorFromGeomPart.r, materialCategory, "LcOaMaterialDiffuse0" )
					&& GetFloatProperty( ref colorFromGeomPart.g, materialCategory, "LcOaMaterialDiffuse1" )
					&& GetFloatProperty( ref colorFromGeomPart.b, materialCategory, "LcOaMaterialDiffuse2" ) )
				{
					haveColorFromColorPart = true;
				}

				// The first category with a float LcOaMaterialTransparency supplies the value,
				// converted to opacity. For example, 0.4 becomes 0.6.
				if( !haveTransparencyFromTransparencyPart && GetFloatProperty( ref transparencyOverride, materialCategory, "LcOaMaterialTransparency" ) )
				{
					transparencyOverride = 1.0 - transparencyOverride;
					haveTransparencyFromTransparencyPart = true;
				}

				// Each case takes the name only when its priority beats the stored one by a strict
				// less-than. So between two categories of equal priority, such as the 3ds and Dwg
				// ones, the first one seen keeps the name.
				switch( materialCategory.Name )
				{
					case "LcOaExMaterial":
						if( commonNameMatOrder < 1 && tempName != null && tempName.Length > 0 )
						{
							commonName = tempName;
							commonNameMatOrder = 1;
							haveColorFromName = true;
						}
						break;
					case "LcRevitMaterialProperties":
						// The category is remembered even when its name loses, because the revit_
						// lookups further down read from it.
						revitCategory = materialCategory;
						if( commonNameMatOrder < 4 && tempName != null && tempName.Length > 0 )
						{
							commonName = tempName;
							commonNameMatOrder = 4;
							haveColorFromName = true;
						}
						break;
					case "LcOaProteinMaterialAttribute":
						// Remembered so that the protein properties later drive shininess,
						// textures, colour and material type.
						protienCategory = materialCategory;
						if( commonNameMatOrder < 3 && tempName != null && tempName.Length > 0 )
						{
							commonName = tempName;
							commonNameMatOrder = 3;
							haveColorFromName = true;
						}
						break;
					case "LcOp3dsMaterial":
						if( commonNameMatOrder < 2 && tempName != null && tempName.Length > 0 )
						{
							commonName = tempName;
							commonNameMatOrder = 2;
							haveColorFromName = true;
						}
						break;
					case "LcOpDwgMaterial":
						if( commonNameMatOrder < 2 && tempName != null && tempName.Length > 0 )
						{
							commonName = tempName;
							commonNameMatOrder = 2;
							haveColorFromName = true;
						}
						break;
				}
			}

			// With no prioritized name, the material is named after its diffuse colour, with each
			// channel scaled by 255 and truncated. For example, (1, 0.5, 0) becomes "Color (255,
			// 127, 0)". All such materials share one compare name, so their ids differ only by
			// their other settings.
			if( !haveColorFromName )
			{
				mNameForUser = string.Format( "Color ({0}, {1}, {2})", (int)( colorFromGeomPart.r * 255 ), (int)( colorFromGeomPart.g * 255 ), (int)( colorFromGeomPart.b * 255 ) );
				mNameForCompare = "FuzorGeneratedColor";
			}
			else
			{
				mNameForUser = commonName;
				// Lowercased with the invariant culture so that the compare name does not depend
				// on the machine's locale.
				string lowerCommonName = commonName.ToLowerInvariant();
				mNameForCompare = "";
				// Drops only ASCII digits; spaces, punctuation and letters stay. For example,
				// "Glass, Frosted 2" becomes "glass, frosted ", which still contains the text
				// tested below.
				for( int i = 0; i < lowerCommonName.Length; ++i )
				{
					char c = lowerCommonName[i];
					if( c < '0' || c > '9' )
						mNameForCompare += c;
				}
			}

			// A material without any diffuse colour is marked invalid and left unhashed, so
			// mMaterialId stays 0 and the settings below are never computed. The names above are
			// already set at this point.
			if( !haveColorFromColorPart )
			{
				mValid = false;
				return;
			}

			// these 2 are hacks, ideally this would be handled better
			if( mNameForCompare.ToLowerInvariant().Contains( "glass, white, high luminance" ) || mNameForCompare.ToLowerInvariant().Contains( "glass, frosted" ) )
				mIsLightSource = true;
			// GetBoolProperty returns false when revitCategory is null or revit_Glow is not
			// boolean, and in that case revitGlow stays false.
			bool revitGlow = false;
			if( GetBoolProperty( ref revitGlow, revitCategory, "revit_Glow" ) )
			{
				if( revitGlow )
					mIsLightSource = true;
			}


			mMatType = (uint)MaterialTypes.Generic; // default: Generic
			// Cleared so that only a colour from a protein property counts as set. Otherwise the
			// source-colour fallback near the end fills the render colour.
			mIsColorSet = false;
			// applyTint becomes true once any tint toggle property is true and never goes back to
			// false. tintColor keeps the last tint colour seen.
			bool applyTint = false;
			Color tintColor = new Color( 1, 1, 1, 1 );
			// Holds the last metal_patina value applied. The metal-type blend below reads it when
			// the metal type property arrives, so a patina that comes after that property in the
			// category does not affect the blend.
			double patinaFactor = 0;
			if( protienCategory != null )
			{
				// Per-slot buffers (0 base, 1 bump, 2 cutout, 3 transparency) that hold the last
				// value each property gave. Scales and offsets are collected rather than applied
				// at once, because the choice between real-world and plain values can only be made
				// after every property has been seen.
				bool[] hasRealScaleU = new bool[4];
				double[] realScaleU = new double[4];
				bool[] hasRealOffsetU = new bool[4];
				double[] realOffsetU = new double[4];
				bool[] hasRealScaleV = new bool[4];
				double[] realScaleV = new double[4];
				bool[] hasRealOffsetV = new bool[4];
				double[] realOffsetV = new double[4];
				bool[] hasScaleU = new bool[4];
				double[] scaleU = new double[4];
				bool[] hasOffsetU = new bool[4];
				double[] offsetU = new double[4];
				bool[] hasScaleV = new bool[4];
				double[] scaleV = new double[4];
				bool[] hasOffsetV = new bool[4];
				double[] offsetV = new double[4];
				bool[] hasScaleUV = new bool[4];
				double[] scaleUV = new double[4];

				// Without a fade or tint property the whole diffuse is used.
				mDiffuseUsagePercent = 1;
				foreach( var revitProperty in protienCategory.Properties )
				{
					// By the time it returns, ApplyProperty has already copied the property's
					// shading, colour, transparency, water and group settings onto this instance.
					// The lines below pick up the remaining values that the method leaves to the
					// caller.
					TotalPropertyInfo propertyInfo = ApplyProperty( revitProperty );

					if( propertyInfo.mHaveTintColor )
						tintColor = propertyInfo.mTintColor;
					if( propertyInfo.mApplyTint )
						applyTint = true;
					// common_shared_asset holds the first unsigned number in the property's text,
					// as parsed by GetChoice.
					if( propertyInfo.mHasCommonSharedAsset )
						mCommonSharedAsset = propertyInfo.mCommonSharedAsset;

					// Every property whose name contains a material type word sets this, so the
					// last such property in category order decides the type.
					if( propertyInfo.mHasMatType )
						mMatType = propertyInfo.mMatType;
					if( propertyInfo.mHasPatinaFactor )
						patinaFactor = propertyInfo.mPatinaFactor;
					// Only string metal_type properties set mHasMetalType. Types 3 and 5 blend the
					// render colour linearly from a base toward a target by the patina factor,
					// truncating each step to an integer. Example for type 3 with patina 0.5: red
					// 147 + (int)27.5 = 174, green 46 + (int)104.5 = 150, blue 2 + 100 = 102, each
					// divided by 255. Shininess and smoothness also move halfway to zero. These
					// writes do not set mIsColorSet, so the colour survives only if some property
					// marked it set.
					if( propertyInfo.mHasMetalType )
					{
						switch( propertyInfo.mMetalType )
						{
							case 3:
								mRenderColor.r = ( 147 + (int)( patinaFactor * ( 202 - 147 ) ) ) / 255.0;
								mRenderColor.g = ( 46 + (int)( patinaFactor * ( 255 - 46 ) ) ) / 255.0;
								mRenderColor.b = ( 2 + (int)( patinaFactor * ( 202 - 2 ) ) ) / 255.0;
								mShininess += patinaFactor * ( 0 - mShininess );
								mSmoothness += patinaFactor * ( 0 - mSmoothness );
								break;
							case 5:
								mRenderColor.r = ( 80 + (int)( patinaFactor * ( 39 - 80 ) ) ) / 255.0;
								mRenderColor.g = ( 48 + (int)( patinaFactor * ( 23 - 48 ) ) ) / 255.0;
								mRenderColor.b = ( 29 + (int)( patinaFactor * ( 14 - 29 ) ) ) / 255.0;
								break;
						}
					}
					// Self-illumination colour, temperature and luminance are only stored here.
					// They reach the output through the hash and SerializeTo.
					if( propertyInfo.mHaveSelfIllumColor )
						mSelfIllumColor = propertyInfo.mSelfIllumColor;
					if( propertyInfo.mHasSelfIllumColorTemp )
						mSelfIllumColorTemp = propertyInfo.mSelfIllumColorTemp;
					if( propertyInfo.mHasSelfIllumLuminance )
						mSelfIllumLuminance = propertyInfo.mSelfIllumLuminance;
					// For each of the four slots, a texture name, rotation or inversion is applied
					// at once, so the last property wins. Scales and offsets go into the buffers
					// instead.
					for( int i = 0; i < 4; ++i )
					{
						if( propertyInfo.HasTextureName( i ) )
							SetTextureName( i, propertyInfo.GetTextureName( i ) );

						if( propertyInfo.HasRealScaleU( i ) )
						{
							hasRealScaleU[i] = true;
							realScaleU[i] = propertyInfo.GetRealScaleU( i );
						}
						if( propertyInfo.HasScaleU( i ) )
						{
							hasScaleU[i] = true;
							scaleU[i] = propertyInfo.GetScaleU( i );
						}
						if( propertyInfo.HasRealScaleV( i ) )
						{
							hasRealScaleV[i] = true;
							realScaleV[i] = propertyInfo.GetRealScaleV( i );
						}
						if( propertyInfo.HasScaleV( i ) )
						{
							hasScaleV[i] = true;
							scaleV[i] = propertyInfo.GetScaleV( i );
						}
						if( propertyInfo.HasRealOffsetU( i ) )
						{
							hasRealOffsetU[i] = true;
							realOffsetU[i] = propertyInfo.GetRealOffsetU( i );
						}
						if( propertyInfo.HasOffsetU( i ) )
						{
							hasOffsetU[i] = true;
							offsetU[i] = propertyInfo.GetOffsetU( i );
						}
						if( propertyInfo.HasRealOffsetV( i ) )
						{
							hasRealOffsetV[i] = true;
							realOffsetV[i] = propertyInfo.GetRealOffsetV( i );
						}
						if( propertyInfo.HasOffsetV( i ) )
						{
							hasOffsetV[i] = true;
							offsetV[i] = propertyInfo.GetOffsetV( i );
						}
						if( propertyInfo.HasScaleUV( i ) )
						{
							hasScaleUV[i] = true;
							scaleUV[i] = propertyInfo.GetScaleUV( i );
						}

						if( propertyInfo.HasRotation( i ) )
							SetRotation( i, propertyInfo.GetRotation( i ) );

						if( propertyInfo.HasInverted( i ) )
							SetInverted( i, propertyInfo.GetInverted( i ) );
					}
				}

				// The base slot uses real-world scaling when it has a real-world scale or has no
				// plain scale at all, so with neither present the flag is still true. This flag,
				// decided by slot 0 only, later controls the offset conversion of all four slots.
				mBaseUseRealScaleU = hasRealScaleU[0] || !hasScaleU[0];
				mBaseUseRealScaleV = hasRealScaleV[0] || !hasScaleV[0];
				// A real-world scale beats a plain one. A plain scale is multiplied by the slot's
				// uv scale when one is present; for example, texture_uscale 2 and texture_uvscale
				// 3 give 6. A slot with neither keeps the scale from the field defaults.
				for( int i = 0; i < 4; ++i )
				{
					if( hasRealScaleU[i] )
					{
						SetScaleU( i, realScaleU[i] );
					}
					else if( hasScaleU[i] )
					{
						SetScaleU( i, scaleU[i] * ( hasScaleUV[i] ? scaleUV[i] : 1 ) );
					}
					if( hasRealScaleV[i] )
					{
						SetScaleV( i, realScaleV[i] );
					}
					else if( hasScaleV[i] )
					{
						SetScaleV( i, scaleV[i] * ( hasScaleUV[i] ? scaleUV[i] : 1 ) );
					}

					// A real-world offset always wins. A plain offset is used only when the slot
					// has no real-world scale along that axis, so a real-world scale paired with
					// only a plain offset leaves the offset at its previous value.
					if( hasRealOffsetU[i] )
					{
						SetOffsetU( i, realOffsetU[i] );
					}
					else if( !hasRealScaleU[i] && hasOffsetU[i] )
					{
						SetOffsetU( i, offsetU[i] );
					}
					if( hasRealOffsetV[i] )
					{
						SetOffsetV( i, realOffsetV[i] );
					}
					else if( !hasRealScaleV[i] && hasOffsetV[i] )
					{
						SetOffsetV( i, offsetV[i] );
					}
				}
			}
			else
			{
				// Without a protein category, every slot gets scale 1 and both flags are true. The
				// conversion below then turns the default zero offsets into 0 for U and 1 for V.
				mBaseUseRealScaleU = true;
				mBaseUseRealScaleV = true;
				for( int i = 0; i < 4; ++i )
				{
					SetScaleU( i, 1 );
					SetScaleV( i, 1 );
				}
			}

			// The tint colour applies only when a toggle property was true. Otherwise mTintColor
			// keeps its white default.
			if( applyTint )
				mTintColor = tintColor;

			// A generic material whose smoothness is practically zero (below 1e-6) is forced to
			// zero shininess.
			if( mMatType == (uint)MaterialTypes.Generic && mSmoothness < 0.000001 )
				mShininess = 0;

			// for metal filling 
			if( mShininess2 == 0 && mSmoothness > 0.8 && mShininess > 0.8 )
				mShininess2 = mShininess;

			// Water materials get a fixed alpha chosen from the water type and tint-enable values
			// read by ApplyProperty, and transparency is marked set so the fallback below leaves
			// it alone. Types 2 and 3 share one table, where tint 1 and 2 have their own values
			// and any other tint uses the default. Type 4 splits only on tint 0. Other types keep
			// their alpha.
			if( mMatType == (uint)MaterialTypes.Water )
			{
				switch( mWaterType )
				{
					case 0: // Deep Water
						mRenderColor.a = 0.19607843137254902;
						mIsTransparencySet = true;
						break;

					case 1: // Moderate Water
						mRenderColor.a = 0.38431372549019608;
						mIsTransparencySet = true;
						break;

					case 3: // Turbulent Water
					case 2: // River
						switch( mWaterTintEnable )
						{
							// Turbulent Water, Dark Water Color
							case 1:
								mRenderColor.a = 0.37254901960784315;
								mIsTransparencySet = true;
								break;

							// Turbulent Water, Light Water Color
							case 2:
								mRenderColor.a = 0.38431372549019608;
								mIsTransparencySet = true;
								break;

							// Custom Water Color
							default:
								mRenderColor.a = 0.37254901960784315;
								mIsTransparencySet = true;
								break;
						}
						break;

					// Simple Water
					case 4:
						switch( mWaterTintEnable )
						{
							// Dark Water Color
							case 0:
								mRenderColor.a = 0.37254901960784315;
								mIsTransparencySet = true;
								break;

							// Light Water Color
							default:
								mRenderColor.a = 0.39215686274509803;
								mIsTransparencySet = true;
								break;
						}
						break;
				}
			}

			// mRevitColor is the source colour written beside the render colour. The geometry
			// appearance wins. Otherwise revit_Color, a comma-separated 0 to 255 triple, is used,
			// and failing that the diffuse colour from the categories.
			if( haveColorFromGeomPart )
			{
				mRevitColor.r = colorFromGeomPart.r;
				mRevitColor.g = colorFromGeomPart.g;
				mRevitColor.b = colorFromGeomPart.b;
			}
			else if( !GetCommaSeperatedColor( ref mRevitColor, revitCategory, "revit_Color" ) )
			{
				mRevitColor.r = colorFromGeomPart.r;
				mRevitColor.g = colorFromGeomPart.g;
				mRevitColor.b = colorFromGeomPart.b;
			}

			// Alpha follows a similar precedence. revit_Transparency, an integer percentage, is
			// used only when there is no appearance colour; for example, 30 gives (100 - 30) / 100
			// = 0.7. Next comes the opacity gathered earlier, and 1 when neither exists.
			int transparency = 0;
			if( !haveColorFromGeomPart && GetIntProperty( ref transparency, revitCategory, "revit_Transparency" ) )
				mRevitColor.a = ( 100 - transparency ) / 100.0;
			else if( haveTransparencyFromTransparencyPart )
					mRevitColor.a = transparencyOverride;
			else
					mRevitColor.a = 1;

			// When no protein property set a colour, the render colour copies the source RGB. Its
			// alpha is handled separately just below.
			if( !mIsColorSet )
			{
				mRenderColor.r = mRevitColor.r;
				mRenderColor.g = mRevitColor.g;
				mRenderColor.b = mRevitColor.b;
			}

			// Alpha is copied only when there is no protein category. A protein material without
			// any transparency property keeps the render alpha it already had.
			if( !mIsTransparencySet && protienCategory == null )
				mRenderColor.a = mRevitColor.a;

			// When the base slot uses real-world scaling, each slot's offset is divided by
			// FuzorMath.DOCUNIT2METER and multiplied by that slot's final scale. The V offsets are
			// then subtracted from 1, so a zero V offset becomes 1. This step must run after the
			// scales are settled, because it reads them.
			if( mBaseUseRealScaleU )
			{
				mBaseOffsetU = mBaseOffsetU / FuzorMath.DOCUNIT2METER * mBaseScaleU;
				mBumpOffsetU = mBumpOffsetU / FuzorMath.DOCUNIT2METER * mBumpScaleU;
				mCutoutOffsetU = mCutoutOffsetU / FuzorMath.DOCUNIT2METER * mCutoutScaleU;
				mTransparencyOffsetU = mTransparencyOffsetU / FuzorMath.DOCUNIT2METER * mTransparencyScaleU;
			}
			if( mBaseUseRealScaleV )
			{
				mBaseOffsetV = 1 - mBaseOffsetV / FuzorMath.DOCUNIT2METER * mBaseScaleV;
				mBumpOffsetV = 1 - mBumpOffsetV / FuzorMath.DOCUNIT2METER * mBumpScaleV;
				mCutoutOffsetV = 1 - mCutoutOffsetV / FuzorMath.DOCUNIT2METER * mCutoutScaleV;
				mTransparencyOffsetV = 1 - mTransparencyOffsetV / FuzorMath.DOCUNIT2METER * mTransparencyScaleV;
			}
			// The hash is computed last so that every value changed above is included. The mask
			// clears bit 31, which keeps ids in the range 0 to 2147483647.
			mMaterialId = CalculateHash() & 0x7fffffff;
		}

		/// <summary>
		/// A material that a host gives plainly: its ids, its name, its colour (alpha is the
		/// opacity; the source colour is the same) and whether it is drawn as lines. SetTextureSlot
		/// adds its textures; all else keeps the defaults below. A host whose names need no count
		/// passes numberRepeatedNames false.
		/// </summary>
		protected FuzorMaterialCommand( uint documentId, uint materialId, string name, Color color, bool isLine, bool numberRepeatedNames )
			: base( "FuzorMaterial", 0 )
		{
			mDocumentId = documentId;
			mMaterialId = materialId;
			mNameForUser = name;
			// Render and source colour start equal. This constructor does no property parsing and
			// no hashing, so mMaterialId is exactly the caller's value.
			mRenderColor = mRevitColor = color;
			mIsLine = isLine;
			mNumberRepeatedNames = numberRepeatedNames;
		}

		/// <summary>
		/// One texture slot (0 base, 1 bump, 2 cutout, 3 transparency) as the host gives it; a null
		/// name is no texture.
		/// </summary>
		protected void SetTextureSlot( int index, string textureName, double offsetU, double offsetV, double scaleU, double scaleV, double rotation )
		{
			// A null name is stored as an empty string, because CalculateHash and SerializeTo
			// encode every texture name and Encoding.UTF8.GetBytes does not accept null.
			SetTextureName( index, textureName ?? "" );
			SetOffsetU( index, offsetU );
			SetOffsetV( index, offsetV );
			SetScaleU( index, scaleU );
			SetScaleV( index, scaleV );
			SetRotation( index, rotation );
		}

		/// <summary>
		/// Each Get helper writes result and returns true only when the category exists, has a
		/// property with exactly that name, and that property's type matches. Otherwise result is
		/// left as it was, which lets callers keep a default.
		/// </summary>
		private bool GetStringProperty( ref string result, VelneTo.CategoryInfo category, string name )
		{
			if( category == null )
				return false;

			var property = category.FindPropertyByName( name );
			if( property != null && property.Type == VelneTo.DataPropertyType.DataPropertyTypeString )
			{
				result = property.Value;
				return true;
			}
			return false;
		}

		/// <summary>
		/// A property stored with another type is not read by this helper. For example, an integer
		/// LcOaMaterialTransparency is ignored and the opacity stays unchanged.
		/// </summary>
		private bool GetFloatProperty( ref double result, VelneTo.CategoryInfo category, string name )
		{
			if( category == null )
				return false;

			var property = category.FindPropertyByName( name );
			if( property != null && property.Type == VelneTo.DataPropertyType.DataPropertyTypeFloat )
			{
				result = property.DoubleValue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Used for revit_Transparency. A float-typed property of that name returns false, so the
		/// opacity fallback applies instead.
		/// </summary>
		private bool GetIntProperty( ref int result, VelneTo.CategoryInfo category, string name )
		{
			if( category == null )
				return false;

			var property = category.FindPropertyByName( name );
			if( property != null && property.Type == VelneTo.DataPropertyType.DataPropertyTypeInteger )
			{
				result = property.IntegerValue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Same rule as GetIntProperty, with the integer value cast to uint.
		/// </summary>
		private bool GetUIntProperty( ref uint result, VelneTo.CategoryInfo category, string name )
		{
			if( category == null )
				return false;

			var property = category.FindPropertyByName( name );
			if( property != null && property.Type == VelneTo.DataPropertyType.DataPropertyTypeInteger )
			{
				result = (uint)property.IntegerValue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only a property of boolean type counts. An integer 0 or 1 under the same name returns
		/// false.
		/// </summary>
		private bool GetBoolProperty( ref bool result, VelneTo.CategoryInfo category, string name )
		{
			if( category == null )
				return false;

			var property = category.FindPropertyByName( name );
			if( property != null && property.Type == VelneTo.DataPropertyType.DataPropertyTypeBoolean )
			{
				result = property.BooleanValue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Parses a comma-separated 0 to 255 triple into 0 to 1 channels; for example, "128,64,255"
		/// gives about 0.502, 0.251 and 1. It returns true whenever the property exists. Missing
		/// parts stay at 1, a part that does not parse becomes 0 because double.TryParse sets its
		/// output to 0 on failure, and alpha stays 1.
		/// </summary>
		private bool GetCommaSeperatedColor( ref Color result, VelneTo.CategoryInfo category, string name )
		{
			if( category == null )
				return false;

			var property = category.FindPropertyByName( name );
			if( property != null )
			{
				string[] parts = property.Value.Split( ',' );
				result = new Color( 1, 1, 1, 1 );
				if( parts.Length >= 1 )
				{
					double.TryParse( parts[0], out result.r );
					result.r /= 0xff;
				}
				if( parts.Length >= 2 )
				{
					double.TryParse( parts[1], out result.g );
					result.g /= 0xff;
				}
				if( parts.Length >= 3 )
				{
					double.TryParse( parts[2], out result.b );
					result.b /= 0xff;
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// Like the other helpers, but it accepts any property type and parses the property's text
		/// with ToColor.
		/// </summary>
		private bool GetColor( ref Color result, VelneTo.CategoryInfo category, string name )
		{
			if( category == null )
				return false;

			var property = category.FindPropertyByName( name );
			if( property != null )
			{
				result = ToColor( property );
				return true;
			}
			return false;
		}

		/// <summary>
		/// Parses text such as "(R:0.5, G:0.25, B:1)". The outer parentheses are trimmed, the parts
		/// are split on commas, and each R:, G:, B: or A: part is read as-is without scaling.
		/// Absent channels stay 1, unparsable ones become 0, and double.TryParse follows the
		/// current culture's number format.
		/// </summary>
		private Color ToColor( VelneTo.DataPropertyInfo property )
		{
			Color result = new Color( 1, 1, 1, 1 );
			foreach( var part in property.Value.Trim( '(', ')' ).Split( ',' ) )
			{
				string formatted = part.Trim();
				if( formatted.StartsWith( "R:" ) )
				{
					double.TryParse( formatted.Substring( 2 ), out result.r );
				}
				else if( formatted.StartsWith( "G:" ) )
				{
					double.TryParse( formatted.Substring( 2 ), out result.g );
				}
				else if( formatted.StartsWith( "B:" ) )
				{
					double.TryParse( formatted.Substring( 2 ), out result.b );
				}
				else if( formatted.StartsWith( "A:" ) )
				{
					double.TryParse( formatted.Substring( 2 ), out result.a );
				}
			}
			return result;
		}

		/// <summary>
		/// Splits on space, colon and comma and returns the first token that parses as an unsigned
		/// integer, or 0 when none does. For example, "choice: 3" splits into "choice", "" and "3"
		/// and returns 3. A text without any number cannot be told apart from choice 0.
		/// </summary>
		private uint GetChoice( string value )
		{
			string[] splitBy = value.Split( ' ', ':', ',' );
			foreach( var item in splitBy )
			{
				uint temp = 0;
				if( uint.TryParse( item, out temp ) )
				{
					return temp;
				}
			}
			return 0;
		}

		/// <summary>
		/// Works in two phases. The first phase runs once per property object: it reads the value
		/// by type and name into a TotalPropertyInfo and stores that in the static cache. The
		/// second phase runs on every call and copies the info's assigned fields onto this
		/// material. Names are matched by lowercase substrings, so several rules can fire for one
		/// property.
		/// </summary>
		private TotalPropertyInfo ApplyProperty( VelneTo.DataPropertyInfo property )
		{
			TotalPropertyInfo info;
			// A cache hit skips parsing entirely, including the group branch. The cached info
			// therefore reflects the group prefix that was current when the property was first
			// parsed.
			if( !propertyCache.TryGetValue( property, out info ) )
			{
				info = new TotalPropertyInfo();
				// isInt can also become true further down, for a string that contains "choice:".
				// isColor, isAsset and isString come only from string properties.
				bool isFloat = property.Type == VelneTo.DataPropertyType.DataPropertyTypeFloat;
				bool isInt = property.Type == VelneTo.DataPropertyType.DataPropertyTypeInteger;
				bool isColor = false;
				double floatValue = 0;
				int intValue = 0;
				Color colorValue = new Color( 1, 1, 1, 1 );
				bool isAsset = false;
				bool isString = false;
				string stringValue = null;
				bool isBool = false;
				bool boolValue = false;

				if( isFloat )
				{
					floatValue = property.DoubleValue;
				}
				else if( isInt )
				{
					intValue = property.IntegerValue;
				}
				else if( property.Type == VelneTo.DataPropertyType.DataPropertyTypeString )
				{
					string value = property.Value;
					string lowerValue = value.ToLowerInvariant();
					// Strings are classified by shape. Text starting with "(R:" is a colour,
					// "(Asset 1: '...')" is an asset reference, text containing "choice:" is an
					// integer choice, and anything else is plain text.
					if( value.StartsWith( "(R:" ) )
					{
						isColor = true;
						colorValue = ToColor( property );
					}
					else if( value.StartsWith( "(Asset 1: '" ) )
					{
						// Only asset text that matches the full pattern, including the quoted name
						// and closing parenthesis, counts as an asset. A partial match falls back
						// to plain text.
						Match match = Regex.Match( value, "\\(Asset 1: '([^']*)'\\)" );
						if( match.Success && match.Groups.Count >= 2 && match.Groups[1].Success )
						{
							isAsset = true;
						}
						else
						{
							isString = true;
							stringValue = value;
						}
					}
					else if( lowerValue.Contains( "choice:" ) )
					{
						isInt = true;
						intValue = (int)GetChoice( lowerValue );
					}
					else
					{
						isString = true;
						stringValue = value;
					}
				}
				else if( property.Type == VelneTo.DataPropertyType.DataPropertyTypeBoolean )
				{
					isBool = true;
					boolValue = property.BooleanValue;
				}
				else
				{
					// Types other than float, integer, string and boolean are cached as skip
					// entries, so later calls return at once without touching the material.
					info.mShouldSkip = true;
					propertyCache.Add( property, info );
					return info;
				}

				// The lowercase name is used for all matching. The float and integer rules below
				// test substrings of the full name, including any prefix.
				string name = property.Name.ToLowerInvariant();
				if( isFloat )
				{
					// Float rules map named inputs to shading. Glossiness sets shininess, inverted
					// for solid glass so 0.3 becomes 0.7. Reflectance sets smoothness, and glazing
					// reflectance also fixes shininess at 0.8. Metallic paint highlight spread
					// sets shininess to 1 minus the value, plus a fixed second shininess, a fixed
					// smoothness and the anisotropic option bit.
					if( name.Contains( "_glossiness" ) )
					{
						info.mShininess = floatValue;
						if( name.Contains( "solidglass" ) )
							info.mShininess = 1 - info.mShininess;
					}
					else if( name.Contains( "_reflectance" ) || name.Contains( "_reflectivity_at_0deg" ) )
					{
						info.mSmoothness = floatValue;
						if( name.Contains( "glazing" ) )
							info.mShininess = 0.8;
					}
					else if( name.Contains( "metallicpaint_base_highlightspread" ) )
					{
						info.mShininess = 1 - floatValue;
						info.mShininess2 = 0.5;
						info.mMatOptions |= kMaterialInfo_AnisoSpecularReflectance;
						info.mSmoothness = 0.6;
					}

					// Diffuse image fade sets the diffuse usage, replacing the value of 1 that the
					// constructor starts with.
					if( name.Contains( "generic_diffuse_image_fade" ) )
						info.mDiffuseUsagePercent = floatValue;

					// Both groups of bump and pattern amounts store the value times 10; for
					// example, 0.25 becomes 2.5.
					if( name.Contains( "generic_bump_amount" ) || name.Contains( "hardwood_imperfections_amount" ) )
					{
						info.mBumpScale = floatValue;
						info.mBumpScale *= 10;
					}
					else if( name.Contains( "solidglass_bump_amount" ) || name.Contains( "concrete_bump_amount" ) || name.Contains( "ceramic_pattern_amount" )
						|| name.Contains( "masonrycmu_pattern_height" ) || name.Contains( "metal_pattern_height" ) || name.Contains( "plasticvinyl_pattern_amount" )
						|| name.Contains( "stone_pattern_amount" ) )
					{
						info.mBumpScale = floatValue;
						info.mBumpScale *= 10;
					}

					// Perforation centre, size and space feed the metal cutout fields. Only the
					// first of the three that matches a given name applies.
					if( name.Contains( "metal_perforations_center" ) )
						info.mMetalCutoutCenterOffset = floatValue;
					else if( name.Contains( "metal_perforations_size" ) )
						info.mMetalCutoutScale = floatValue;
					else if( name.Contains( "metal_perforations_space" ) )
						info.mMetalCutoutSpace = floatValue;

					// water_bump_amount becomes the wave height, replacing its default of 1.
					if( name.Contains( "water_bump_amount" ) )
						info.mWaterWaveHeight = floatValue;
				}

				// Integer rules, including parsed choices, map finish and application choices to
				// fixed shininess and smoothness pairs. A value missing from a table sets nothing,
				// so the material keeps its earlier values.
				if( isInt )
				{
					// Metal finish values 0 to 3 also set a second shininess and the anisotropic
					// option bit.
					if( name.Contains( "metal_finish" ) )
					{
						switch( intValue )
						{
							case 0: info.mShininess = 0.14; info.mShininess2 = 0.98; info.mMatOptions |= kMaterialInfo_AnisoSpecularReflectance; info.mSmoothness = 1; break;
							case 1: info.mShininess = 0.3; info.mShininess2 = 0.87; info.mMatOptions |= kMaterialInfo_AnisoSpecularReflectance; info.mSmoothness = 0.5; break;
							case 2: info.mShininess = 0.4; info.mShininess2 = 0.4; info.mMatOptions |= kMaterialInfo_AnisoSpecularReflectance; info.mSmoothness = 0.4; break;
							case 3: info.mShininess = 0.01; info.mShininess2 = 0.1; info.mMatOptions |= kMaterialInfo_AnisoSpecularReflectance; info.mSmoothness = 0.1; break;
						}
					}
					else if( name.Contains( "wallpaint_finish" ) )
					{
						switch( intValue )
						{
							case 0: info.mShininess = 0; info.mSmoothness = 0; break;
							case 1: info.mShininess = 0.05; info.mSmoothness = 0.15; break;
							case 2: info.mShininess = 0.4; info.mSmoothness = 0.15; break;
							case 3: info.mShininess = 0.6; info.mSmoothness = 0.15; break;
							case 4: info.mShininess = 0.8; info.mSmoothness = 0.17; break;
							case 5: info.mShininess = 1; info.mSmoothness = 0.2; break;
						}
					}

					// Topcoat adjusts only smoothness, so it combines with shininess that comes
					// from another property.
					if( name.Contains( "metallicpaint_topcoat" ) )
					{
						switch( intValue )
						{
							case 0: info.mSmoothness = 0.5; break;
							case 1: info.mSmoothness = 1; break;
							case 2: info.mSmoothness = 0; break;
							case 3: info.mSmoothness = 1; break;
						}
					}

					if( name.Contains( "hardwood_finish" ) )
					{
						switch( intValue )
						{
							case 0: info.mShininess = 0.8; info.mSmoothness = 0.4; break;
							case 1: info.mShininess = 0.7; info.mSmoothness = 0.2; break;
							case 2: info.mShininess = 0.3; info.mSmoothness = 0.1; break;
							case 3: info.mShininess = 0; info.mSmoothness = 0; break;
						}
					}

					// Sealant 0 is not in the table and leaves both values unset.
					if( name.Contains( "concrete_sealant" ) )
					{
						switch( intValue )
						{
							case 1: info.mShininess = 0.3; info.mSmoothness = 0.5; break;
							case 2: info.mShininess = 0.8; info.mSmoothness = 0.5; break;
						}
					}

					if( name.Contains( "concrete_finish" ) )
					{
						switch( intValue )
						{
							case 0: info.mShininess = 0.05; info.mSmoothness = 0; break;
							case 1: info.mShininess = 0.075; info.mSmoothness = 0; break;
							case 2: info.mShininess = 0.2; info.mSmoothness = 0.2; break;
							case 3: info.mShininess = 0.3; info.mSmoothness = 0.3; break;
							case 4: info.mShininess = 0.05; info.mSmoothness = 0.05; break;
						}
					}

					if( name.Contains( "masonrycmu_application" ) )
					{
						switch( intValue )
						{
							case 0: info.mShininess = 0.4; info.mSmoothness = 0.25; break;
							case 1: info.mShininess = 0.05; info.mSmoothness = 0; break;
							case 2: info.mShininess = 0.05; info.mSmoothness = 0; break;
						}
					}

					if( name.Contains( "stone_application" ) )
					{
						switch( intValue )
						{
							case 0: info.mShininess = 0.4; info.mSmoothness = 0.2; break;
							case 1: info.mShininess = 0.2; info.mSmoothness = 0.1; break;
							case 2: info.mShininess = 0.05; info.mSmoothness = 0; break;
							case 3: info.mShininess = 0; info.mSmoothness = 0; break;
						}
					}

					if( name.Contains( "plasticvinyl_application" ) )
					{
						switch( intValue )
						{
							case 0: info.mShininess = 0.6; info.mSmoothness = 0.4; break;
							case 1: info.mShininess = 0.4; info.mSmoothness = 0.2; break;
							case 2: info.mShininess = 0.05; info.mSmoothness = 0; break;
						}
					}

					if( name.Contains( "ceramic_application" ) )
					{
						switch( intValue )
						{
							case 0: info.mShininess = 0.9; info.mSmoothness = 0.8; break;
							case 1: info.mShininess = 0.6; info.mSmoothness = 0.5; break;
							case 2: info.mShininess = 0.05; info.mSmoothness = 0; break;
						}
					}

					// Transmittance choices 0 to 5 set a fixed render colour. Whatever the value,
					// alpha becomes 0.1 and transparency is marked set, so a value outside the
					// table changes only the alpha.
					if( name.Contains( "glazing_transmittance_color" ) || name.Contains( "solidglass_transmittance" ) )
					{
						switch( intValue )
						{
							case 0:
								info.mIsColorSet = true;
								info.mRenderColor.r = 245 / 255.0;
								info.mRenderColor.g = 245 / 255.0;
								info.mRenderColor.b = 245 / 255.0;
								break;
							case 1:
								info.mIsColorSet = true;
								info.mRenderColor.r = 180 / 255.0;
								info.mRenderColor.g = 245 / 255.0;
								info.mRenderColor.b = 180 / 255.0;
								break;
							case 2:
								info.mIsColorSet = true;
								info.mRenderColor.r = 180 / 255.0;
								info.mRenderColor.g = 180 / 255.0;
								info.mRenderColor.b = 180 / 255.0;
								break;
							case 3:
								info.mIsColorSet = true;
								info.mRenderColor.r = 180 / 255.0;
								info.mRenderColor.g = 180 / 255.0;
								info.mRenderColor.b = 245 / 255.0;
								break;
							case 4:
								info.mIsColorSet = true;
								info.mRenderColor.r = 180 / 255.0;
								info.mRenderColor.g = 245 / 255.0;
								info.mRenderColor.b = 245 / 255.0;
								break;
							case 5:
								info.mIsColorSet = true;
								info.mRenderColor.r = 149 / 255.0;
								info.mRenderColor.g = 128 / 255.0;
								info.mRenderColor.b = 87 / 255.0;
								break;
						}
						info.mRenderColor.a = 0.1;
						info.mIsTransparencySet = true;
					}

					// Integer metal type. Most values give a fixed colour, value 1 sets only
					// shininess and smoothness, and value 7 sets all three. This is separate from
					// the string metal_type handled further down, which drives the patina blend in
					// the constructor.
					if( name.Contains( "metal_type" ) )
					{
						switch( intValue )
						{
							case 0:
								info.mIsColorSet = true;
								info.mRenderColor.r = 180 / 255.0;
								info.mRenderColor.g = 180 / 255.0;
								info.mRenderColor.b = 180 / 255.0;
								break;
							case 1:
								info.mShininess = 0.3;
								info.mSmoothness = 0.2;
								break;
							case 2:
								info.mIsColorSet = true;
								info.mRenderColor.r = 1;
								info.mRenderColor.g = 1;
								info.mRenderColor.b = 1;
								break;
							case 3:
								info.mIsColorSet = true;
								info.mRenderColor.r = 147 / 255.0;
								info.mRenderColor.g = 46 / 255.0;
								info.mRenderColor.b = 2 / 255.0;
								break;
							case 4:
								info.mIsColorSet = true;
								info.mRenderColor.r = 201 / 255.0;
								info.mRenderColor.g = 173 / 255.0;
								info.mRenderColor.b = 103 / 255.0;
								break;
							case 5:
								info.mIsColorSet = true;
								info.mRenderColor.r = 80 / 255.0;
								info.mRenderColor.g = 48 / 255.0;
								info.mRenderColor.b = 29 / 255.0;
								break;
							case 6:
								info.mIsColorSet = true;
								info.mRenderColor.r = 100 / 255.0;
								info.mRenderColor.g = 100 / 255.0;
								info.mRenderColor.b = 100 / 255.0;
								break;
							case 7:
								info.mIsColorSet = true;
								info.mRenderColor.r = 140 / 255.0;
								info.mRenderColor.g = 140 / 255.0;
								info.mRenderColor.b = 140 / 255.0;
								info.mShininess = 0.3;
								info.mSmoothness = 0.4;
								break;
						}
					}
					else if( name == "metal_perforations" )
					{
						// This exact comparison, like the ones for water_type and
						// water_tint_enable, uses the full lowercase name before the prefix is
						// stripped below.
						info.mMetalCutoutType = (uint)intValue;
					}

					// An enabled hardwood tint sets the diffuse usage to 0.5.
					if( name.Contains( "hardwood_tint_enabled" ) && intValue == 1 )
						info.mDiffuseUsagePercent = 0.5;

					if( name == "water_type" )
						info.mWaterType = (uint)intValue;

					if( name == "water_tint_enable" )
						info.mWaterTintEnable = intValue;
				}

				// Colour properties with the listed names set a low-priority render colour. In the
				// apply step such a colour is taken only while no colour is set. A fixed colour
				// from a type or transmittance choice therefore wins in either order, and between
				// two low-priority colours the first one wins.
				if( isColor && !info.mIsColorSet )
				{
					if( name.Contains( "ceramic_color" ) || name.Contains( "concrete_color" ) || name.Contains( "generic_diffuse" )
						|| name.Contains( "glazing_transmittance_map" ) || name.Contains( "solidglass_transmittance_custom_color" ) || name.Contains( "masonrycmu_color" )
						|| name.Contains( "metal_color" ) || name.Contains( "metallicpaint_base_color" ) || name.Contains( "wallpaint_color" )
						|| name.Contains( "plasticvinyl_color" ) || name.Contains( "water_tint_color" ) || name.Contains( "hardwood_tint_color" ) )
					{
						info.mRenderColor.r = colorValue.r;
						info.mRenderColor.g = colorValue.g;
						info.mRenderColor.b = colorValue.b;
						info.mIsLowPriorityColor = true;
						info.mIsColorSet = true;
					}
				}

				// The rules from here on compare exact names without the lcogl_protein_ prefix.
				if( name.StartsWith( "lcogl_protein_" ) )
					name = name.Substring( "lcogl_protein_".Length );

				if( isColor && name == "common_tint_color" )
				{
					info.mTintColor = colorValue;
					info.mHaveTintColor = true;
				}
				if( isBool && name == "common_tint_toggle" )
					info.mApplyTint = boolValue;
				if( isString && name == "common_shared_asset" )
					info.mCommonSharedAsset = GetChoice( stringValue );

				// Sets the material type to the first enum name, in enum order, that the property
				// name contains. For example, "solidglass_bump_map" contains "solid" and becomes
				// Solid (4). "metallicpaint_base_color" contains "metal" but not "metalicpaint",
				// so it becomes Metal (6).
				for( uint matType = 0; matType < materialTypeNames.Length; ++matType )
				{
					if( name.Contains( materialTypeNames[matType] ) )
					{
						info.mMatType = matType;
						break;
					}
				}

				// A generic_transparency of 0 or more becomes alpha 1 minus the value, so 0.3
				// gives 0.7, and a negative value is ignored. In the next branch,
				// plasticvinyl_type 1 gets alpha 0.05.
				if( isFloat && name == "generic_transparency" )
				{
					if( floatValue >= 0 )
					{
						info.mRenderColor.a = 1 - floatValue;
						info.mIsTransparencySet = true;
					}
				}
				else if( isInt && name == "plasticvinyl_type" )
				{
					if( intValue == 1 )
					{
						info.mRenderColor.a = 0.05;
						info.mIsTransparencySet = true;
					}
				}
				else if( isFloat && name == "metal_patina" )
				{
					// Patina and the string metal type are only stored here. The constructor
					// combines them when the metal type arrives.
					info.mPatinaFactor = floatValue;
				}
				else if( isString && name == "metal_type" )
				{
					info.mMetalType = GetChoice( stringValue );
				}
				else if( isColor && name.EndsWith( "generic_self_illum_filter_map" ) )
				{
					// Self-illumination values are matched by suffix, so a prefixed name still
					// counts.
					info.mSelfIllumColor = colorValue;
					info.mHaveSelfIllumColor = true;
				}
				else if( isFloat && name.EndsWith( "generic_self_illum_color_temperature" ) )
				{
					info.mSelfIllumColorTemp = floatValue;
				}
				else if( isFloat && name.EndsWith( "generic_self_illum_luminance" ) )
				{
					info.mSelfIllumLuminance = floatValue;
				}
				else if( isAsset || name.EndsWith( "/assetlibid" ) || name.EndsWith( "/baseschema" ) )
				{
					// An asset reference, or a name ending in /assetlibid or /baseschema, opens a
					// group. The name without that suffix, plus "/", becomes the prefix that later
					// property names are matched against. The base name picks the slot: 1 for the
					// listed bump and pattern maps, 2 for cutout opacity and metal perforations, 3
					// for generic transparency, and 0 for any other asset.
					if( name.EndsWith( "/assetlibid" ) )
						name = name.Substring( 0, name.Length - "/assetlibid".Length );
					else if( name.EndsWith( "/baseschema" ) )
						name = name.Substring( 0, name.Length - "/baseschema".Length );

					string baseName = name;
					if( name.StartsWith( "lcogl_protein_" ) )
						baseName = name.Substring( "lcogl_protein_".Length );

					if( baseName == "generic_bump_map" || baseName == "ceramic_bump_map" || baseName == "concrete_bump_map"
						|| baseName == "masonrycmu_pattern_map" || baseName == "solidglass_bump_map" || baseName == "metal_pattern_shader"
						|| baseName == "plasticvinyl_bump_map" || baseName == "stone_bump_map" || baseName == "hardwood_imperfections_shader"
						|| baseName == "ceramic_pattern_map" || baseName == "concrete_bm_map" || baseName == "plasticvinyl_pattern_map"
						|| baseName == "stone_pattern_map" )
						info.mSubPropertyType = 1;
					else if( baseName == "generic_cutout_opacity" || baseName == "metal_perforations_shader" )
						info.mSubPropertyType = 2;
					else if( baseName == "generic_transparency" )
						info.mSubPropertyType = 3;
					else
						info.mSubPropertyType = 0;

					// For example, asset "generic_diffuse" gives the prefix "generic_diffuse/" and
					// slot 0, so a later "generic_diffuse/unifiedbitmap_bitmap" names the base
					// texture. The prefix takes effect only when the apply step copies it onto
					// this material, so a group's child properties must come after it in the
					// category.
					info.mSubPropertyPrefix = name + "/";
				}
				else if( mLastSubPropertyPrefix != null && name.StartsWith( mLastSubPropertyPrefix ) )
				{
					// Child properties of the last opened group are routed by their sub-name to
					// the slot chosen then. Properties met before any group, or outside its
					// prefix, skip this branch.
					string subName = name.Substring( mLastSubPropertyPrefix.Length );
					if( isString )
					{
						// An empty bitmap name is ignored and leaves the slot's texture alone.
						if( subName == "unifiedbitmap_bitmap" && stringValue.Length > 0 )
						{
							switch( mLastSubPropertyType )
							{
								case 0: info.mBaseTextureName = stringValue; break;
								case 1: info.mBumpTextureName = stringValue; break;
								case 2: info.mCutoutTextureName = stringValue; break;
								case 3: info.mTransparencyTextureName = stringValue; break;
							}
						}
					}
					else if( isFloat )
					{
						if( subName == "texture_realworldscalex" )
						{
							// The real-world size is divided by 12 and multiplied by 0.3048, the
							// factors from inches to meters, and stored as its inverse. For
							// example, 24 gives 0.6096 and a scale of about 1.64. A zero size is
							// skipped, so no division by zero happens.
							double scale = floatValue / 12 * 0.3048;
							if( scale != 0 )
							{
								scale = 1 / scale;
								switch( mLastSubPropertyType )
								{
									case 0: info.mBaseRealScaleU = scale; break;
									case 1: info.mBumpRealScaleU = scale; break;
									case 2: info.mCutoutRealScaleU = scale; break;
									case 3: info.mTransparencyRealScaleU = scale; break;
								}
							}
						}
						else if( subName == "texture_realworldscaley" )
						{
							double scale = floatValue / 12 * 0.3048;
							if( scale != 0 )
							{
								scale = 1 / scale;
								switch( mLastSubPropertyType )
								{
									case 0: info.mBaseRealScaleV = scale; break;
									case 1: info.mBumpRealScaleV = scale; break;
									case 2: info.mCutoutRealScaleV = scale; break;
									case 3: info.mTransparencyRealScaleV = scale; break;
								}
							}
						}
						else if( subName == "texture_realworldoffsetx" )
						{
							// Real-world offsets are stored unconverted. The constructor later
							// divides them by FuzorMath.DOCUNIT2METER and multiplies them by the
							// slot scale.
							switch( mLastSubPropertyType )
							{
								case 0: info.mBaseRealOffsetU = floatValue; break;
								case 1: info.mBumpRealOffsetU = floatValue; break;
								case 2: info.mCutoutRealOffsetU = floatValue; break;
								case 3: info.mTransparencyRealOffsetU = floatValue; break;
							}
						}
						else if( subName == "texture_realworldoffsety" )
						{
							switch( mLastSubPropertyType )
							{
								case 0: info.mBaseRealOffsetV = floatValue; break;
								case 1: info.mBumpRealOffsetV = floatValue; break;
								case 2: info.mCutoutRealOffsetV = floatValue; break;
								case 3: info.mTransparencyRealOffsetV = floatValue; break;
							}
						}
						else if( subName == "texture_uscale" )
						{
							// A zero u, v or uv scale is ignored, and the slot's value stays
							// unassigned.
							if( floatValue != 0 )
							{
								switch( mLastSubPropertyType )
								{
									case 0: info.mBaseScaleU = floatValue; break;
									case 1: info.mBumpScaleU = floatValue; break;
									case 2: info.mCutoutScaleU = floatValue; break;
									case 3: info.mTransparencyScaleU = floatValue; break;
								}
							}
						}
						else if( subName == "texture_vscale" )
						{
							if( floatValue != 0 )
							{
								switch( mLastSubPropertyType )
								{
									case 0: info.mBaseScaleV = floatValue; break;
									case 1: info.mBumpScaleV = floatValue; break;
									case 2: info.mCutoutScaleV = floatValue; break;
									case 3: info.mTransparencyScaleV = floatValue; break;
								}
							}
						}
						else if( subName == "texture_uvscale" )
						{
							if( floatValue != 0 )
							{
								switch( mLastSubPropertyType )
								{
									case 0: info.mBaseScaleUV = floatValue; break;
									case 1: info.mBumpScaleUV = floatValue; break;
									case 2: info.mCutoutScaleUV = floatValue; break;
									case 3: info.mTransparencyScaleUV = floatValue; break;
								}
							}
						}
						else if( subName == "texture_uoffset" )
						{
							switch( mLastSubPropertyType )
							{
								case 0: info.mBaseOffsetU = floatValue; break;
								case 1: info.mBumpOffsetU = floatValue; break;
								case 2: info.mCutoutOffsetU = floatValue; break;
								case 3: info.mTransparencyOffsetU = floatValue; break;
							}
						}
						else if( subName == "texture_voffset" )
						{
							switch( mLastSubPropertyType )
							{
								case 0: info.mBaseOffsetV = floatValue; break;
								case 1: info.mBumpOffsetV = floatValue; break;
								case 2: info.mCutoutOffsetV = floatValue; break;
								case 3: info.mTransparencyOffsetV = floatValue; break;
							}
						}
						else if( subName == "texture_wangle" )
						{
							// The rotation is stored as given, with no unit conversion.
							switch( mLastSubPropertyType )
							{
								case 0: info.mBaseRotation = floatValue; break;
								case 1: info.mBumpRotation = floatValue; break;
								case 2: info.mCutoutRotation = floatValue; break;
								case 3: info.mTransparencyRotation = floatValue; break;
							}
						}
					}
					else if( isBool && subName == "unifiedbitmap_invert" )
					{
						// The invert flag is routed to the slot of the open group, the same as the
						// texture settings above.
						switch( mLastSubPropertyType )
						{
							case 0: info.mBaseInverted = boolValue; break;
							case 1: info.mBumpInverted = boolValue; break;
							case 2: info.mCutoutInverted = boolValue; break;
							case 3: info.mTransparencyInverted = boolValue; break;
						}
					}
				}

				// Every parsed property is cached, even one that matched no rule, so it is never
				// parsed again until Reset.
				propertyCache.Add( property, info );
			}
			else if( info.mShouldSkip )
			{
				// A skip entry returns before the apply step, so unsupported types leave the
				// material untouched.
				return info;
			}

			// In the apply step, option bits accumulate by OR and are never cleared. Every other
			// value is copied only when the info marks it as assigned, so a later property
			// overrides an earlier one only for the fields it actually sets.
			mMatOptions |= info.mMatOptions;
			if( info.mHasShininess )
				mShininess = info.mShininess;
			if( info.mHasShininess2 )
				mShininess2 = info.mShininess2;
			if( info.mHasSmoothness )
				mSmoothness = info.mSmoothness;
			// A fade or tint property sets this; a later property that carries none keeps it.
			if( info.mHasDiffuseUsagePercent )
				mDiffuseUsagePercent = info.mDiffuseUsagePercent;
			if( info.mHasBumpScale )
				mBumpScale = info.mBumpScale;
			if( info.mHasMetalCutoutType )
				mMetalCutoutType = info.mMetalCutoutType;
			if( info.mHasMetalCutoutCenterOffset )
				mMetalCutoutCenterOffset = info.mMetalCutoutCenterOffset;
			if( info.mHasMetalCutoutScale )
				mMetalCutoutScale = info.mMetalCutoutScale;
			if( info.mHasMetalCutoutSpace )
				mMetalCutoutSpace = info.mMetalCutoutSpace;
			if( info.mHasWaterType )
				mWaterType = info.mWaterType;
			if( info.mHasWaveHeight )
				mWaterWaveHeight = info.mWaterWaveHeight;
			if( info.mHasWaterTintEnable )
				mWaterTintEnable = info.mWaterTintEnable;
			// Colour precedence: a normal colour always replaces the current one, while a
			// low-priority colour only fills a colour that is not yet set.
			if( info.mIsColorSet && ( !info.mIsLowPriorityColor || !mIsColorSet ) )
			{
				mRenderColor.r = info.mRenderColor.r;
				mRenderColor.g = info.mRenderColor.g;
				mRenderColor.b = info.mRenderColor.b;
				mIsColorSet = true;
			}
			// Transparency has no priority, so the last property that sets it wins.
			if( info.mIsTransparencySet )
			{
				mRenderColor.a = info.mRenderColor.a;
				mIsTransparencySet = true;
			}
			// These are copied in the apply step, which also runs on cache hits. An asset property
			// therefore opens its group for every material that contains it, not only for the
			// first.
			if( info.mHasSubPropertyType )
				mLastSubPropertyType = info.mSubPropertyType;
			if( info.mHasSubPropertyPrefix )
				mLastSubPropertyPrefix = info.mSubPropertyPrefix;
			return info;
		}

		/// <summary>
		/// Folds the document id and the material's settings into a 32-bit hash in a fixed order.
		/// Floating values are multiplied by 255 and truncated before folding, so small changes can
		/// give the same hash; for example, 0.500 and 0.501 both fold as 127. Strings are folded as
		/// UTF-8 bytes. Changing which fields are folded, or their order, changes the ids of all
		/// materials.
		/// </summary>
		protected uint CalculateHash()
		{
			uint hash = FuzorMath.StartByteHash32();
			hash = FuzorMath.ContinueByteHash32( mDocumentId, hash );
			// Uses the compare name, so differences in case or digits in the user name do not
			// change the id.
			hash = FuzorMath.ContinueByteHash32( Encoding.UTF8.GetBytes( mNameForCompare ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mRenderColor.r * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mRenderColor.g * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mRenderColor.b * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mRenderColor.a * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mShininess * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mSmoothness * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( Encoding.UTF8.GetBytes( mThumnailName ), hash );
			hash = FuzorMath.ContinueByteHash32( Encoding.UTF8.GetBytes( mBaseTextureName ), hash );
			hash = FuzorMath.ContinueByteHash32( Encoding.UTF8.GetBytes( mBumpTextureName ), hash );
			hash = FuzorMath.ContinueByteHash32( Encoding.UTF8.GetBytes( mCutoutTextureName ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mShininess2 * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( mMatOptions, hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mDiffuseUsagePercent * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( mMatType, hash );
			hash = FuzorMath.ContinueByteHash32( mCommonSharedAsset, hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBumpScale * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mRevitColor.r * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mRevitColor.g * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mRevitColor.b * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mRevitColor.a * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mIsLightSource ? 1 : 0 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mIsLine ? 1 : 0 ), hash );
			hash = FuzorMath.ContinueByteHash32( Encoding.UTF8.GetBytes( mBackupThumbName ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTintColor.r * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTintColor.g * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTintColor.b * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTintColor.a * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBaseOffsetU * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBaseOffsetV * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBaseScaleU * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBaseScaleV * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBaseRotation * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBaseInverted ? 1 : 0 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBumpOffsetU * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBumpOffsetV * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBumpScaleU * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBumpScaleV * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBumpRotation * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBumpInverted ? 1 : 0 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mCutoutOffsetU * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mCutoutOffsetV * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mCutoutScaleU * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mCutoutScaleV * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mCutoutRotation * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mCutoutInverted ? 1 : 0 ), hash );
			hash = FuzorMath.ContinueByteHash32( mMetalCutoutType, hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mMetalCutoutCenterOffset * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mMetalCutoutScale * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mMetalCutoutSpace * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mSelfIllumColor.r * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mSelfIllumColor.g * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mSelfIllumColor.b * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mSelfIllumColor.a * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mSelfIllumColorTemp * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mSelfIllumLuminance * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( Encoding.UTF8.GetBytes( mTransparencyTextureName ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTransparencyOffsetU * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTransparencyOffsetV * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTransparencyScaleU * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTransparencyScaleV * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTransparencyRotation * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mTransparencyInverted ? 1 : 0 ), hash );
			hash = FuzorMath.ContinueByteHash32( mWaterType, hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mWaterWaveHeight * 255 ), hash );
			hash = FuzorMath.ContinueByteHash32( (uint)mWaterTintEnable, hash );
			hash = FuzorMath.ContinueByteHash32( (uint)( mBumpScaleMod * 255 ), hash );
			return hash;
		}

		/// <summary>
		/// Before writing, numbers a repeated user name under a lock on the shared table. The first
		/// material with a name records count 0 and keeps the name. Each later one increments the
		/// count and becomes "Name (1)", "Name (2)" and so on. A material with numbering off resets
		/// that name's count to 0.
		/// </summary>
		protected override void SerializeTo( BinaryWriter writer )
		{
			lock( seenMaterialNames )
			{
				uint count;
				if( !mNumberRepeatedNames || !seenMaterialNames.TryGetValue( mNameForUser, out count ) )
				{
					seenMaterialNames[mNameForUser] = 0;
				}
				else
				{
					++count;
					seenMaterialNames[mNameForUser] = count;
					// The suffix is written into mNameForUser itself, so the instance keeps the
					// numbered name afterwards.
					mNameForUser = string.Format( "{0} ({1})", mNameForUser, count );
				}
			}

			// The rest is a fixed positional layout with no field tags, so any change in order or
			// type shifts every later value for the reader. Each float and each uint or int takes
			// 4 bytes, and each bool takes 1.
			writer.Write( mDocumentId );
			writer.Write( mMaterialId );
			FuzorCommand.SerializeString( mNameForUser, Encoding.UTF8, writer );
			mRenderColor.SerializeTo( writer );
			writer.Write( (float)mShininess );
			// Literal values in this layout, such as 0.64 here, the false flags, the empty strings
			// and the trailing integer 0, fill positions whose content never depends on the node.
			writer.Write( 0.64f );
			writer.Write( (float)mSmoothness );
			FuzorCommand.SerializeString( mThumnailName, Encoding.UTF8, writer );
			FuzorCommand.SerializeString( mBaseTextureName, Encoding.UTF8, writer );
			FuzorCommand.SerializeString( mBumpTextureName, Encoding.UTF8, writer );
			FuzorCommand.SerializeString( mCutoutTextureName, Encoding.UTF8, writer );
			writer.Write( (float)mShininess2 );
			writer.Write( mMatOptions );
			writer.Write( (float)mDiffuseUsagePercent );
			writer.Write( mMatType );
			writer.Write( mCommonSharedAsset );
			writer.Write( (float)mBumpScale );
			mRevitColor.SerializeTo( writer );
			writer.Write( false );
			writer.Write( mIsLightSource );
			writer.Write( mIsLine );
			FuzorCommand.SerializeString( mBackupThumbName, Encoding.UTF8, writer );
			mTintColor.SerializeTo( writer );
			// Two empty strings fill fixed positions after the tint colour.
			FuzorCommand.SerializeString( "", Encoding.UTF8, writer );
			FuzorCommand.SerializeString( "", Encoding.UTF8, writer );
			writer.Write( (float)mBaseOffsetU );
			writer.Write( (float)mBaseOffsetV );
			writer.Write( (float)mBaseScaleU );
			writer.Write( (float)mBaseScaleV );
			writer.Write( (float)mBaseRotation );
			writer.Write( mBaseInverted );
			writer.Write( (float)mBumpOffsetU );
			writer.Write( (float)mBumpOffsetV );
			writer.Write( (float)mBumpScaleU );
			writer.Write( (float)mBumpScaleV );
			writer.Write( (float)mBumpRotation );
			writer.Write( mBumpInverted );
			writer.Write( (float)mCutoutOffsetU );
			writer.Write( (float)mCutoutOffsetV );
			writer.Write( (float)mCutoutScaleU );
			writer.Write( (float)mCutoutScaleV );
			writer.Write( (float)mCutoutRotation );
			writer.Write( mCutoutInverted );
			writer.Write( mMetalCutoutType );
			writer.Write( (float)mMetalCutoutCenterOffset );
			writer.Write( (float)mMetalCutoutScale );
			writer.Write( (float)mMetalCutoutSpace );
			mSelfIllumColor.SerializeTo( writer );
			writer.Write( (float)mSelfIllumColorTemp );
			writer.Write( (float)mSelfIllumLuminance );
			FuzorCommand.SerializeString( mTransparencyTextureName, Encoding.UTF8, writer );
			writer.Write( (float)mTransparencyOffsetU );
			writer.Write( (float)mTransparencyOffsetV );
			writer.Write( (float)mTransparencyScaleU );
			writer.Write( (float)mTransparencyScaleV );
			writer.Write( (float)mTransparencyRotation );
			writer.Write( mTransparencyInverted );
			writer.Write( mWaterType );
			writer.Write( (float)mWaterWaveHeight );
			writer.Write( mWaterTintEnable );
			writer.Write( (float)mBumpScaleMod );
			// The closing run is four false flags, an integer 0 (4 bytes, since the literal is an
			// int) and one more false, all constant.
			writer.Write( false );
			writer.Write( false );
			writer.Write( false );
			writer.Write( false );
			writer.Write( 0 );
			writer.Write( false );
		}

		/// <summary>
		/// Replaces the shared property cache and the name-count table. Without a call, parsed
		/// properties stay cached and name counts keep growing across every material built since
		/// the last reset.
		/// </summary>
		public static void Reset()
		{
			propertyCache = new Dictionary<VelneTo.DataPropertyInfo, TotalPropertyInfo>();
			seenMaterialNames = new Dictionary<string, uint>();
		}

		/// <summary>
		/// Parsed form of one property. Nearly every value is a property whose setter also raises a
		/// matching Has flag, so the apply step can tell an assigned zero from an untouched field.
		/// The per-slot accessors use index 0 for base, 1 bump, 2 cutout and 3 transparency, and
		/// any other index reads as absent (false, 0 or null).
		/// </summary>
		private class TotalPropertyInfo
		{
			/// <summary>
			/// Set for property types the parser does not handle.
			/// </summary>
			public bool mShouldSkip;
			public uint mMatOptions;
			/// <summary>
			/// The render colour, tint colour and self-illumination colour have no setter flag and
			/// rely on the separate boolean flags declared beside them.
			/// </summary>
			public Color mRenderColor = new Color( 1, 1, 1, 1 );
			public bool mHasShininess;
			private double mShininessInternal;
			public double mShininess { get { return mShininessInternal; } set { mHasShininess = true; mShininessInternal = value; } }
			public bool mHasShininess2;
			private double mShininess2Internal;
			public double mShininess2 { get { return mShininess2Internal; } set { mHasShininess2 = true; mShininess2Internal = value; } }
			public bool mHasSmoothness;
			private double mSmoothnessInternal;
			public double mSmoothness { get { return mSmoothnessInternal; } set { mHasSmoothness = true; mSmoothnessInternal = value; } }
			public bool mHasDiffuseUsagePercent;
			private double mDiffuseUsagePercentInternal;
			public double mDiffuseUsagePercent { get { return mDiffuseUsagePercentInternal; } set { mHasDiffuseUsagePercent = true; mDiffuseUsagePercentInternal = value; } }
			public bool mHasBumpScale;
			private double mBumpScaleInternal;
			public double mBumpScale { get { return mBumpScaleInternal; } set { mHasBumpScale = true; mBumpScaleInternal = value; } }
			public bool mHasMetalCutoutType;
			private uint mMetalCutoutTypeInternal;
			public uint mMetalCutoutType { get { return mMetalCutoutTypeInternal; } set { mHasMetalCutoutType = true; mMetalCutoutTypeInternal = value; } }
			public bool mHasMetalCutoutCenterOffset;
			private double mMetalCutoutCenterOffsetInternal;
			public double mMetalCutoutCenterOffset { get { return mMetalCutoutCenterOffsetInternal; } set { mHasMetalCutoutCenterOffset = true; mMetalCutoutCenterOffsetInternal = value; } }
			public bool mHasMetalCutoutScale;
			private double mMetalCutoutScaleInternal;
			public double mMetalCutoutScale { get { return mMetalCutoutScaleInternal; } set { mHasMetalCutoutScale = true; mMetalCutoutScaleInternal = value; } }
			public bool mHasMetalCutoutSpace;
			private double mMetalCutoutSpaceInternal;
			public double mMetalCutoutSpace { get { return mMetalCutoutSpaceInternal; } set { mHasMetalCutoutSpace = true; mMetalCutoutSpaceInternal = value; } }
			public bool mHasWaterType;
			private uint mWaterTypeInternal;
			public uint mWaterType { get { return mWaterTypeInternal; } set { mHasWaterType = true; mWaterTypeInternal = value; } }
			public bool mHasWaveHeight;
			private double mWaterWaveHeightInternal;
			public double mWaterWaveHeight { get { return mWaterWaveHeightInternal; } set { mHasWaveHeight = true; mWaterWaveHeightInternal = value; } }
			public bool mHasWaterTintEnable;
			private int mWaterTintEnableInternal;
			public int mWaterTintEnable { get { return mWaterTintEnableInternal; } set { mHasWaterTintEnable = true; mWaterTintEnableInternal = value; } }
			/// <summary>
			/// mIsColorSet and mIsTransparencySet say which parts of mRenderColor are meaningful.
			/// mIsLowPriorityColor marks a colour that must not replace one already set.
			/// </summary>
			public bool mIsColorSet;
			public bool mIsTransparencySet;
			public bool mIsLowPriorityColor;
			public bool mHaveTintColor;
			public Color mTintColor = new Color( 1, 1, 1, 1 );
			public bool mApplyTint;
			public bool mHasCommonSharedAsset;
			private uint mCommonSharedAssetInternal;
			public uint mCommonSharedAsset { get { return mCommonSharedAssetInternal; } set { mHasCommonSharedAsset = true; mCommonSharedAssetInternal = value; } }
			public bool mHasMatType;
			private uint mMatTypeInternal;
			public uint mMatType { get { return mMatTypeInternal; } set { mHasMatType = true; mMatTypeInternal = value; } }
			public bool mHasPatinaFactor;
			private double mPatinaFactorInternal;
			public double mPatinaFactor { get { return mPatinaFactorInternal; } set { mHasPatinaFactor = true; mPatinaFactorInternal = value; } }
			public bool mHasMetalType;
			private uint mMetalTypeInternal;
			public uint mMetalType { get { return mMetalTypeInternal; } set { mHasMetalType = true; mMetalTypeInternal = value; } }
			public bool mHaveSelfIllumColor;
			public Color mSelfIllumColor = new Color( 1, 1, 1, 1 );
			public bool mHasSelfIllumColorTemp;
			private double mSelfIllumColorTempInternal;
			public double mSelfIllumColorTemp { get { return mSelfIllumColorTempInternal; } set { mHasSelfIllumColorTemp = true; mSelfIllumColorTempInternal = value; } }
			public bool mHasSelfIllumLuminance;
			private double mSelfIllumLuminanceInternal;
			public double mSelfIllumLuminance { get { return mSelfIllumLuminanceInternal; } set { mHasSelfIllumLuminance = true; mSelfIllumLuminanceInternal = value; } }
			public bool mHasSubPropertyType;
			private uint mSubPropertyTypeInternal;
			/// <summary>
			/// The slot chosen by an asset property for the group it opens.
			/// </summary>
			public uint mSubPropertyType { get { return mSubPropertyTypeInternal; } set { mHasSubPropertyType = true; mSubPropertyTypeInternal = value; } }
			public bool mHasSubPropertyPrefix;
			private string mSubPropertyPrefixInternal;
			/// <summary>
			/// The group prefix: the asset name followed by a slash.
			/// </summary>
			public string mSubPropertyPrefix { get { return mSubPropertyPrefixInternal; } set { mHasSubPropertyPrefix = true; mSubPropertyPrefixInternal = value; } }

			public bool mHasBaseTextureName;
			private string mBaseTextureNameInternal;
			public string mBaseTextureName { get { return mBaseTextureNameInternal; } set { mHasBaseTextureName = true; mBaseTextureNameInternal = value; } }
			public bool mHasBumpTextureName;
			private string mBumpTextureNameInternal;
			public string mBumpTextureName { get { return mBumpTextureNameInternal; } set { mHasBumpTextureName = true; mBumpTextureNameInternal = value; } }
			public bool mHasCutoutTextureName;
			private string mCutoutTextureNameInternal;
			public string mCutoutTextureName { get { return mCutoutTextureNameInternal; } set { mHasCutoutTextureName = true; mCutoutTextureNameInternal = value; } }
			public bool mHasTransparencyTextureName;
			private string mTransparencyTextureNameInternal;
			public string mTransparencyTextureName { get { return mTransparencyTextureNameInternal; } set { mHasTransparencyTextureName = true; mTransparencyTextureNameInternal = value; } }
			/// <summary>
			/// These index accessors let the constructor loop over all four slots instead of naming
			/// each field.
			/// </summary>
			public bool HasTextureName( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseTextureName;
					case 1: return mHasBumpTextureName;
					case 2: return mHasCutoutTextureName;
					case 3: return mHasTransparencyTextureName;
					default: return false;
				}
			}
			public string GetTextureName( int index )
			{
				switch( index )
				{
					case 0: return mBaseTextureName;
					case 1: return mBumpTextureName;
					case 2: return mCutoutTextureName;
					case 3: return mTransparencyTextureName;
					default: return null;
				}
			}

			public bool mHasBaseOffsetU;
			private double mBaseOffsetUInternal;
			public double mBaseOffsetU { get { return mBaseOffsetUInternal; } set { mHasBaseOffsetU = true; mBaseOffsetUInternal = value; } }
			public bool mHasBumpOffsetU;
			private double mBumpOffsetUInternal;
			public double mBumpOffsetU { get { return mBumpOffsetUInternal; } set { mHasBumpOffsetU = true; mBumpOffsetUInternal = value; } }
			public bool mHasCutoutOffsetU;
			private double mCutoutOffsetUInternal;
			public double mCutoutOffsetU { get { return mCutoutOffsetUInternal; } set { mHasCutoutOffsetU = true; mCutoutOffsetUInternal = value; } }
			public bool mHasTransparencyOffsetU;
			private double mTransparencyOffsetUInternal;
			public double mTransparencyOffsetU { get { return mTransparencyOffsetUInternal; } set { mHasTransparencyOffsetU = true; mTransparencyOffsetUInternal = value; } }
			public bool HasOffsetU( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseOffsetU;
					case 1: return mHasBumpOffsetU;
					case 2: return mHasCutoutOffsetU;
					case 3: return mHasTransparencyOffsetU;
					default: return false;
				}
			}
			public double GetOffsetU( int index )
			{
				switch( index )
				{
					case 0: return mBaseOffsetU;
					case 1: return mBumpOffsetU;
					case 2: return mCutoutOffsetU;
					case 3: return mTransparencyOffsetU;
					default: return 0;
				}
			}
			public bool mHasBaseOffsetV;
			private double mBaseOffsetVInternal;
			public double mBaseOffsetV { get { return mBaseOffsetVInternal; } set { mHasBaseOffsetV = true; mBaseOffsetVInternal = value; } }
			public bool mHasBumpOffsetV;
			private double mBumpOffsetVInternal;
			public double mBumpOffsetV { get { return mBumpOffsetVInternal; } set { mHasBumpOffsetV = true; mBumpOffsetVInternal = value; } }
			public bool mHasCutoutOffsetV;
			private double mCutoutOffsetVInternal;
			public double mCutoutOffsetV { get { return mCutoutOffsetVInternal; } set { mHasCutoutOffsetV = true; mCutoutOffsetVInternal = value; } }
			public bool mHasTransparencyOffsetV;
			private double mTransparencyOffsetVInternal;
			public double mTransparencyOffsetV { get { return mTransparencyOffsetVInternal; } set { mHasTransparencyOffsetV = true; mTransparencyOffsetVInternal = value; } }
			public bool HasOffsetV( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseOffsetV;
					case 1: return mHasBumpOffsetV;
					case 2: return mHasCutoutOffsetV;
					case 3: return mHasTransparencyOffsetV;
					default: return false;
				}
			}
			public double GetOffsetV( int index )
			{
				switch( index )
				{
					case 0: return mBaseOffsetV;
					case 1: return mBumpOffsetV;
					case 2: return mCutoutOffsetV;
					case 3: return mTransparencyOffsetV;
					default: return 0;
				}
			}
			/// <summary>
			/// Real-world offsets are kept apart from plain ones so that the constructor can prefer
			/// them.
			/// </summary>
			public bool mHasBaseRealOffsetU;
			private double mBaseRealOffsetUInternal;
			public double mBaseRealOffsetU { get { return mBaseRealOffsetUInternal; } set { mHasBaseRealOffsetU = true; mBaseRealOffsetUInternal = value; } }
			public bool mHasBumpRealOffsetU;
			private double mBumpRealOffsetUInternal;
			public double mBumpRealOffsetU { get { return mBumpRealOffsetUInternal; } set { mHasBumpRealOffsetU = true; mBumpRealOffsetUInternal = value; } }
			public bool mHasCutoutRealOffsetU;
			private double mCutoutRealOffsetUInternal;
			public double mCutoutRealOffsetU { get { return mCutoutRealOffsetUInternal; } set { mHasCutoutRealOffsetU = true; mCutoutRealOffsetUInternal = value; } }
			public bool mHasTransparencyRealOffsetU;
			private double mTransparencyRealOffsetUInternal;
			public double mTransparencyRealOffsetU { get { return mTransparencyRealOffsetUInternal; } set { mHasTransparencyRealOffsetU = true; mTransparencyRealOffsetUInternal = value; } }
			public bool HasRealOffsetU( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseRealOffsetU;
					case 1: return mHasBumpRealOffsetU;
					case 2: return mHasCutoutRealOffsetU;
					case 3: return mHasTransparencyRealOffsetU;
					default: return false;
				}
			}
			public double GetRealOffsetU( int index )
			{
				switch( index )
				{
					case 0: return mBaseRealOffsetU;
					case 1: return mBumpRealOffsetU;
					case 2: return mCutoutRealOffsetU;
					case 3: return mTransparencyRealOffsetU;
					default: return 0;
				}
			}
			public bool mHasBaseRealOffsetV;
			private double mBaseRealOffsetVInternal;
			public double mBaseRealOffsetV { get { return mBaseRealOffsetVInternal; } set { mHasBaseRealOffsetV = true; mBaseRealOffsetVInternal = value; } }
			public bool mHasBumpRealOffsetV;
			private double mBumpRealOffsetVInternal;
			public double mBumpRealOffsetV { get { return mBumpRealOffsetVInternal; } set { mHasBumpRealOffsetV = true; mBumpRealOffsetVInternal = value; } }
			public bool mHasCutoutRealOffsetV;
			private double mCutoutRealOffsetVInternal;
			public double mCutoutRealOffsetV { get { return mCutoutRealOffsetVInternal; } set { mHasCutoutRealOffsetV = true; mCutoutRealOffsetVInternal = value; } }
			public bool mHasTransparencyRealOffsetV;
			private double mTransparencyRealOffsetVInternal;
			public double mTransparencyRealOffsetV { get { return mTransparencyRealOffsetVInternal; } set { mHasTransparencyRealOffsetV = true; mTransparencyRealOffsetVInternal = value; } }
			public bool HasRealOffsetV( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseRealOffsetV;
					case 1: return mHasBumpRealOffsetV;
					case 2: return mHasCutoutRealOffsetV;
					case 3: return mHasTransparencyRealOffsetV;
					default: return false;
				}
			}
			public double GetRealOffsetV( int index )
			{
				switch( index )
				{
					case 0: return mBaseRealOffsetV;
					case 1: return mBumpRealOffsetV;
					case 2: return mCutoutRealOffsetV;
					case 3: return mTransparencyRealOffsetV;
					default: return 0;
				}
			}
			public bool mHasBaseScaleU;
			private double mBaseScaleUInternal;
			public double mBaseScaleU { get { return mBaseScaleUInternal; } set { mHasBaseScaleU = true; mBaseScaleUInternal = value; } }
			public bool mHasBumpScaleU;
			private double mBumpScaleUInternal;
			public double mBumpScaleU { get { return mBumpScaleUInternal; } set { mHasBumpScaleU = true; mBumpScaleUInternal = value; } }
			public bool mHasCutoutScaleU;
			private double mCutoutScaleUInternal;
			public double mCutoutScaleU { get { return mCutoutScaleUInternal; } set { mHasCutoutScaleU = true; mCutoutScaleUInternal = value; } }
			public bool mHasTransparencyScaleU;
			private double mTransparencyScaleUInternal;
			public double mTransparencyScaleU { get { return mTransparencyScaleUInternal; } set { mHasTransparencyScaleU = true; mTransparencyScaleUInternal = value; } }
			public bool HasScaleU( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseScaleU;
					case 1: return mHasBumpScaleU;
					case 2: return mHasCutoutScaleU;
					case 3: return mHasTransparencyScaleU;
					default: return false;
				}
			}
			public double GetScaleU( int index )
			{
				switch( index )
				{
					case 0: return mBaseScaleU;
					case 1: return mBumpScaleU;
					case 2: return mCutoutScaleU;
					case 3: return mTransparencyScaleU;
					default: return 0;
				}
			}
			public bool mHasBaseScaleV;
			private double mBaseScaleVInternal;
			public double mBaseScaleV { get { return mBaseScaleVInternal; } set { mHasBaseScaleV = true; mBaseScaleVInternal = value; } }
			public bool mHasBumpScaleV;
			private double mBumpScaleVInternal;
			public double mBumpScaleV { get { return mBumpScaleVInternal; } set { mHasBumpScaleV = true; mBumpScaleVInternal = value; } }
			public bool mHasCutoutScaleV;
			private double mCutoutScaleVInternal;
			public double mCutoutScaleV { get { return mCutoutScaleVInternal; } set { mHasCutoutScaleV = true; mCutoutScaleVInternal = value; } }
			public bool mHasTransparencyScaleV;
			private double mTransparencyScaleVInternal;
			public double mTransparencyScaleV { get { return mTransparencyScaleVInternal; } set { mHasTransparencyScaleV = true; mTransparencyScaleVInternal = value; } }
			public bool HasScaleV( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseScaleV;
					case 1: return mHasBumpScaleV;
					case 2: return mHasCutoutScaleV;
					case 3: return mHasTransparencyScaleV;
					default: return false;
				}
			}
			public double GetScaleV( int index )
			{
				switch( index )
				{
					case 0: return mBaseScaleV;
					case 1: return mBumpScaleV;
					case 2: return mCutoutScaleV;
					case 3: return mTransparencyScaleV;
					default: return 0;
				}
			}
			/// <summary>
			/// Real-world scales hold the inverse of the converted size, as computed in the group
			/// branch.
			/// </summary>
			public bool mHasBaseRealScaleU;
			private double mBaseRealScaleUInternal;
			public double mBaseRealScaleU { get { return mBaseRealScaleUInternal; } set { mHasBaseRealScaleU = true; mBaseRealScaleUInternal = value; } }
			public bool mHasBumpRealScaleU;
			private double mBumpRealScaleUInternal;
			public double mBumpRealScaleU { get { return mBumpRealScaleUInternal; } set { mHasBumpRealScaleU = true; mBumpRealScaleUInternal = value; } }
			public bool mHasCutoutRealScaleU;
			private double mCutoutRealScaleUInternal;
			public double mCutoutRealScaleU { get { return mCutoutRealScaleUInternal; } set { mHasCutoutRealScaleU = true; mCutoutRealScaleUInternal = value; } }
			public bool mHasTransparencyRealScaleU;
			private double mTransparencyRealScaleUInternal;
			public double mTransparencyRealScaleU { get { return mTransparencyRealScaleUInternal; } set { mHasTransparencyRealScaleU = true; mTransparencyRealScaleUInternal = value; } }
			public bool HasRealScaleU( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseRealScaleU;
					case 1: return mHasBumpRealScaleU;
					case 2: return mHasCutoutRealScaleU;
					case 3: return mHasTransparencyRealScaleU;
					default: return false;
				}
			}
			public double GetRealScaleU( int index )
			{
				switch( index )
				{
					case 0: return mBaseRealScaleU;
					case 1: return mBumpRealScaleU;
					case 2: return mCutoutRealScaleU;
					case 3: return mTransparencyRealScaleU;
					default: return 0;
				}
			}
			public bool mHasBaseRealScaleV;
			private double mBaseRealScaleVInternal;
			public double mBaseRealScaleV { get { return mBaseRealScaleVInternal; } set { mHasBaseRealScaleV = true; mBaseRealScaleVInternal = value; } }
			public bool mHasBumpRealScaleV;
			private double mBumpRealScaleVInternal;
			public double mBumpRealScaleV { get { return mBumpRealScaleVInternal; } set { mHasBumpRealScaleV = true; mBumpRealScaleVInternal = value; } }
			public bool mHasCutoutRealScaleV;
			private double mCutoutRealScaleVInternal;
			public double mCutoutRealScaleV { get { return mCutoutRealScaleVInternal; } set { mHasCutoutRealScaleV = true; mCutoutRealScaleVInternal = value; } }
			public bool mHasTransparencyRealScaleV;
			private double mTransparencyRealScaleVInternal;
			public double mTransparencyRealScaleV { get { return mTransparencyRealScaleVInternal; } set { mHasTransparencyRealScaleV = true; mTransparencyRealScaleVInternal = value; } }
			public bool HasRealScaleV( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseRealScaleV;
					case 1: return mHasBumpRealScaleV;
					case 2: return mHasCutoutRealScaleV;
					case 3: return mHasTransparencyRealScaleV;
					default: return false;
				}
			}
			public double GetRealScaleV( int index )
			{
				switch( index )
				{
					case 0: return mBaseRealScaleV;
					case 1: return mBumpRealScaleV;
					case 2: return mCutoutRealScaleV;
					case 3: return mTransparencyRealScaleV;
					default: return 0;
				}
			}
			/// <summary>
			/// The uv scale multiplies its slot's plain u and v scales and is ignored when the slot
			/// has a real-world scale.
			/// </summary>
			public bool mHasBaseScaleUV;
			private double mBaseScaleUVInternal;
			public double mBaseScaleUV { get { return mBaseScaleUVInternal; } set { mHasBaseScaleUV = true; mBaseScaleUVInternal = value; } }
			public bool mHasBumpScaleUV;
			private double mBumpScaleUVInternal;
			public double mBumpScaleUV { get { return mBumpScaleUVInternal; } set { mHasBumpScaleUV = true; mBumpScaleUVInternal = value; } }
			public bool mHasCutoutScaleUV;
			private double mCutoutScaleUVInternal;
			public double mCutoutScaleUV { get { return mCutoutScaleUVInternal; } set { mHasCutoutScaleUV = true; mCutoutScaleUVInternal = value; } }
			public bool mHasTransparencyScaleUV;
			private double mTransparencyScaleUVInternal;
			public double mTransparencyScaleUV { get { return mTransparencyScaleUVInternal; } set { mHasTransparencyScaleUV = true; mTransparencyScaleUVInternal = value; } }
			public bool HasScaleUV( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseScaleUV;
					case 1: return mHasBumpScaleUV;
					case 2: return mHasCutoutScaleUV;
					case 3: return mHasTransparencyScaleUV;
					default: return false;
				}
			}
			public double GetScaleUV( int index )
			{
				switch( index )
				{
					case 0: return mBaseScaleUV;
					case 1: return mBumpScaleUV;
					case 2: return mCutoutScaleUV;
					case 3: return mTransparencyScaleUV;
					default: return 0;
				}
			}

			public bool mHasBaseRotation;
			private double mBaseRotationInternal;
			public double mBaseRotation { get { return mBaseRotationInternal; } set { mHasBaseRotation = true; mBaseRotationInternal = value; } }
			public bool mHasBumpRotation;
			private double mBumpRotationInternal;
			public double mBumpRotation { get { return mBumpRotationInternal; } set { mHasBumpRotation = true; mBumpRotationInternal = value; } }
			public bool mHasCutoutRotation;
			private double mCutoutRotationInternal;
			public double mCutoutRotation { get { return mCutoutRotationInternal; } set { mHasCutoutRotation = true; mCutoutRotationInternal = value; } }
			public bool mHasTransparencyRotation;
			private double mTransparencyRotationInternal;
			public double mTransparencyRotation { get { return mTransparencyRotationInternal; } set { mHasTransparencyRotation = true; mTransparencyRotationInternal = value; } }
			public bool HasRotation( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseRotation;
					case 1: return mHasBumpRotation;
					case 2: return mHasCutoutRotation;
					case 3: return mHasTransparencyRotation;
					default: return false;
				}
			}
			public double GetRotation( int index )
			{
				switch( index )
				{
					case 0: return mBaseRotation;
					case 1: return mBumpRotation;
					case 2: return mCutoutRotation;
					case 3: return mTransparencyRotation;
					default: return 0;
				}
			}

			public bool mHasBaseInverted;
			private bool mBaseInvertedInternal;
			public bool mBaseInverted { get { return mBaseInvertedInternal; } set { mHasBaseInverted = true; mBaseInvertedInternal = value; } }
			public bool mHasBumpInverted;
			private bool mBumpInvertedInternal;
			public bool mBumpInverted { get { return mBumpInvertedInternal; } set { mHasBumpInverted = true; mBumpInvertedInternal = value; } }
			public bool mHasCutoutInverted;
			private bool mCutoutInvertedInternal;
			public bool mCutoutInverted { get { return mCutoutInvertedInternal; } set { mHasCutoutInverted = true; mCutoutInvertedInternal = value; } }
			public bool mHasTransparencyInverted;
			private bool mTransparencyInvertedInternal;
			public bool mTransparencyInverted { get { return mTransparencyInvertedInternal; } set { mHasTransparencyInverted = true; mTransparencyInvertedInternal = value; } }
			public bool HasInverted( int index )
			{
				switch( index )
				{
					case 0: return mHasBaseInverted;
					case 1: return mHasBumpInverted;
					case 2: return mHasCutoutInverted;
					case 3: return mHasTransparencyInverted;
					default: return false;
				}
			}
			public bool GetInverted( int index )
			{
				switch( index )
				{
					case 0: return mBaseInverted;
					case 1: return mBumpInverted;
					case 2: return mCutoutInverted;
					case 3: return mTransparencyInverted;
					default: return false;
				}
			}
		}

		/// <summary>
		/// Static cache shared by all materials and keyed by the property object, so a property
		/// object met again is not reparsed. Reset replaces it.
		/// </summary>
		private static Dictionary<VelneTo.DataPropertyInfo, TotalPropertyInfo> propertyCache = new Dictionary<VelneTo.DataPropertyInfo, TotalPropertyInfo>();

		/// <summary>
		/// The slot setters share the index convention 0 base, 1 bump, 2 cutout, 3 transparency,
		/// and any other index is ignored.
		/// </summary>
		private void SetTextureName( int index, string val )
		{
			switch( index )
			{
				case 0: mBaseTextureName = val; break;
				case 1: mBumpTextureName = val; break;
				case 2: mCutoutTextureName = val; break;
				case 3: mTransparencyTextureName = val; break;
				default: break;
			}
		}

		private void SetOffsetU( int index, double val )
		{
			switch( index )
			{
				case 0: mBaseOffsetU = val; break;
				case 1: mBumpOffsetU = val; break;
				case 2: mCutoutOffsetU = val; break;
				case 3: mTransparencyOffsetU = val; break;
				default: break;
			}
		}
		private void SetOffsetV( int index, double val )
		{
			switch( index )
			{
				case 0: mBaseOffsetV = val; break;
				case 1: mBumpOffsetV = val; break;
				case 2: mCutoutOffsetV = val; break;
				case 3: mTransparencyOffsetV = val; break;
				default: break;
			}
		}
		private void SetScaleU( int index, double val )
		{
			switch( index )
			{
				case 0: mBaseScaleU = val; break;
				case 1: mBumpScaleU = val; break;
				case 2: mCutoutScaleU = val; break;
				case 3: mTransparencyScaleU = val; break;
				default: break;
			}
		}
		private void SetScaleV( int index, double val )
		{
			switch( index )
			{
				case 0: mBaseScaleV = val; break;
				case 1: mBumpScaleV = val; break;
				case 2: mCutoutScaleV = val; break;
				case 3: mTransparencyScaleV = val; break;
				default: break;
			}
		}
		private void SetRotation( int index, double val )
		{
			switch( index )
			{
				case 0: mBaseRotation = val; break;
				case 1: mBumpRotation = val; break;
				case 2: mCutoutRotation = val; break;
				case 3: mTransparencyRotation = val; break;
				default: break;
			}
		}
		private void SetInverted( int index, bool val )
		{
			switch( index )
			{
				case 0: mBaseInverted = val; break;
				case 1: mBumpInverted = val; break;
				case 2: mCutoutInverted = val; break;
				case 3: mTransparencyInverted = val; break;
				default: break;
			}
		}

		/// <summary>
		/// The values double as indexes into materialTypeNames and are written as mMatType.
		/// </summary>
		public enum MaterialTypes
		{
			Ceramic = 0,
			Concrete = 1,
			Generic = 2,
			Glazing = 3,
			Solid = 4,
			Masonry = 5,
			Metal = 6,
			WallPaint = 7,
			Plastic = 8,
			Stone = 9,
			Wood = 10,
			Water = 11,
			MetalicPaint = 12,
		}
		public static string[] materialTypeNames;
		/// <summary>
		/// Fills materialTypeNames with each enum name lowercased at the index of its value; for
		/// example, "wallpaint" is at 7. The array is sized by the number of values, so the values
		/// must stay contiguous from 0 or the indexing fails.
		/// </summary>
		static FuzorMaterialCommand()
		{
			var matTypes = ( from MaterialTypes e in Enum.GetValues( typeof( MaterialTypes ) ) select e );
			materialTypeNames = new string[matTypes.Count()];
			foreach( var matType in matTypes )
			{
				materialTypeNames[(int)matType] = Enum.GetName( typeof( MaterialTypes ), matType ).ToLowerInvariant();
			}
		}

		/// <summary>
		/// Bit values for mMatOptions. ApplyProperty sets kMaterialInfo_AnisoSpecularReflectance,
		/// and the whole word is hashed and written.
		/// </summary>
		public const uint kMaterialInfo_AnisoSpecularReflectance = 0x00000001;
		public const uint kMaterialInfo_AlphaTest = 0x00000002;
		public const uint kMaterialInfo_DontCopyRedChannelToAlphaIfNoAlphaChannel = 0x00000003;

		/// <summary>
		/// Count per user name used by SerializeTo. It is shared by all instances and guarded by
		/// locking on the dictionary.
		/// </summary>
		private static Dictionary<string, uint> seenMaterialNames = new Dictionary<string, uint>();

		/// <summary>
		/// The render colour starts as an opaque grey. The constructor replaces it with property
		/// colours or the source colour.
		/// </summary>
		private Color mRenderColor = new Color( 0.3137254901960784, 0.3137254901960784, 0.3137254901960784, 1 );
		/// <summary>
		/// The source colour starts white and opaque.
		/// </summary>
		private Color mRevitColor = new Color( 1, 1, 1, 1 );
		private Color mTintColor = new Color( 1, 1, 1, 1 );

		private Color mSelfIllumColor = new Color( 1, 1, 1, 1 );
		private double mSelfIllumColorTemp;
		private double mSelfIllumLuminance;

		/// <summary>
		/// Record whether a protein property set the render RGB or the alpha. The constructor's
		/// fallbacks check these before overwriting.
		/// </summary>
		private bool mIsColorSet;
		private bool mIsTransparencySet;

		private uint mMatType = (uint)MaterialTypes.Generic;
		private uint mMatOptions;
		private double mShininess;
		private double mShininess2;
		private double mSmoothness;
		/// <summary>
		/// Stays 0 without a protein category, because the constructor sets 1 only in that branch.
		/// </summary>
		private double mDiffuseUsagePercent;
		private uint mCommonSharedAsset;
		private bool mIsLightSource;
		private bool mIsLine;
		/// <summary>
		/// Group state carried between ApplyProperty calls on this instance: the slot and name
		/// prefix of the last asset property, used to route its child properties.
		/// </summary>
		private uint mLastSubPropertyType;
		private string mLastSubPropertyPrefix;

		private string mThumnailName = "";

		private string mBackupThumbName = "";

		/// <summary>
		/// Set from the base slot only, yet it decides for all four slots whether the constructor
		/// converts their offsets.
		/// </summary>
		public bool mBaseUseRealScaleU;
		public bool mBaseUseRealScaleV;

		private string mBaseTextureName = "";
		private double mBaseOffsetU;
		private double mBaseOffsetV;
		private double mBaseScaleU = 1;
		private double mBaseScaleV = 1;
		private double mBaseRotation;
		private bool mBaseInverted;
		private string mBumpTextureName = "";
		/// <summary>
		/// Bump strength from bump or pattern amounts, already multiplied by 10 in ApplyProperty.
		/// </summary>
		private double mBumpScale;
		private double mBumpScaleMod = 0.1;
		private double mBumpOffsetU;
		private double mBumpOffsetV;
		private double mBumpScaleU = 1;
		private double mBumpScaleV = 1;
		private double mBumpRotation;
		private bool mBumpInverted;
		private string mCutoutTextureName = "";
		private double mCutoutOffsetU;
		private double mCutoutOffsetV;
		private double mCutoutScaleU = 1;
		private double mCutoutScaleV = 1;
		private double mCutoutRotation;
		private bool mCutoutInverted;
		private string mTransparencyTextureName = "";
		private double mTransparencyOffsetU;
		private double mTransparencyOffsetV;
		private double mTransparencyScaleU = 1;
		private double mTransparencyScaleV = 1;
		private double mTransparencyRotation;
		private bool mTransparencyInverted;

		/// <summary>
		/// Metal cutout settings from the perforation properties. Scale defaults to 1 and space to
		/// 0.2.
		/// </summary>
		private uint mMetalCutoutType;
		private double mMetalCutoutCenterOffset;
		private double mMetalCutoutScale = 1;
		private double mMetalCutoutSpace = 0.2;

		/// <summary>
		/// Water settings from water_type, water_bump_amount and water_tint_enable. The constructor
		/// reads the type and tint to choose the alpha.
		/// </summary>
		private uint mWaterType;
		private double mWaterWaveHeight = 1;
		private int mWaterTintEnable;

		private uint mDocumentId;
		/// <summary>
		/// Only the protected constructor sets this. When it is false, SerializeTo keeps the name
		/// unchanged and resets that name's count to 0.
		/// </summary>
		private bool mNumberRepeatedNames = true;
	}
}
