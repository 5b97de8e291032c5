/*
 * Keeps a static table, keyed by source type and then result type, of conversion functions. The
 * static constructor fills it with ways to turn a WWW download into a texture, an audio clip,
 * text, raw bytes, or a parsed AssetManifest.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;


namespace EVVONEX.Unity
{
    public static class AssetConverter
	{
		static private Dictionary<Type, Dictionary<Type, Func<object, object>>> _conversions;



		static AssetConverter()
		{
			_conversions = new Dictionary<Type, Dictionary<Type, Func<object, object>>>();
			

			RegisterConversion<WWW, Texture2D>( (WWW www) =>
				{
					return www.texture;
				});
			
			RegisterConversion<WWW, AudioClip>( (WWW www) =>
			   {
				   return www.GetAudioClip();
			   });
			
			RegisterConversion<WWW, string>( (WWW www) =>
				{
					return www.text;
				});
			
			RegisterConversion<WWW, byte[]>( (WWW www) =>
				{
					return www.bytes;
				});
			
			RegisterConversion<WWW, AssetManifest>( (WWW www) =>
				{
				// The manifest is parsed from the downloaded bytes, and the using block disposes
				// the reader afterwards.
				using(StreamReader stream = new StreamReader(new MemoryStream(www.bytes)))
				{
					AssetManifest manifest = new AssetManifest();
					manifest.Load(stream);
					
					return manifest;
				}
			});
		}
		

		static public void RegisterConversion<TSource, TResult>(Func<TSource, TResult> conversion) where TSource : class where TResult : class
		{
			Type sourceType = typeof(TSource);
			Type resultType = typeof(TResult);
			
			if(!_conversions.ContainsKey(sourceType))
			{
				_conversions.Add(sourceType, new Dictionary<Type, Func<object, object>>());
			}
			
			// Registering the same type pair again replaces the earlier function, and the
			// wrapper's `as` cast passes null for input of another type.
			_conversions[sourceType][resultType] = ((object obj) => 
				{
				return conversion(obj as TSource);
			});
		}

		
		static public TResult Convert<TSource, TResult>(TSource source) where TSource : class where TResult : class
		{
			Type sourceType = typeof(TSource);
			Type resultType = typeof(TResult);
			
			// The lookup uses the compile-time TSource and TResult, and a pair that was never
			// registered makes the dictionary indexer throw KeyNotFoundException.
			return _conversions[sourceType][resultType](source) as TResult;
		}
	}
}
