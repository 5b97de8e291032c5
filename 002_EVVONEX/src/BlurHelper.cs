/*
 * Builds a normalized Gaussian kernel, then folds adjacent taps in pairs so that one bilinear
 * fetch between two texels returns their combined weight. It fills horizontal and vertical offset
 * arrays for a separable blur. The weights go through a single static buffer.
 */
using System;
using UnityEngine;

public class BlurHelper
{
	static float[] mComputeBilinearBloomSamplesWeights = new float[128];

	private static float ComputeGaussianSample(float x, float sigma)
	{
		return UnityEngine.Mathf.Exp(-x*x/(2.0f*sigma*sigma))/(sigma*UnityEngine.Mathf.Sqrt(2.0f*UnityEngine.Mathf.PI));
	}
	
	/// <summary>
	/// filterWidth is floor(3 * sigma) - 1, capped by maxSamples. For sigma 2 that is 5, which
	/// gives 11 taps centered on offset 0. Taps lighter than 0.000125 are dropped, and the rest are
	/// packed to the front.
	/// </summary>
	private static void ComputeGaussianWeights(float[] weights, int maxDst, float sigma, float intensity, uint maxSamples, out int filterWidth, out int sampleCount) 
	{
		// Gaussian distribution for kernel falls off to approximately 1/1000 when
		// index is equal or greater than 3*sigma.
		filterWidth = (int) (UnityEngine.Mathf.Floor(3*sigma) - 1);

		if(filterWidth<0)
			filterWidth = 0;
	
		// Limit filterWidth to enforce shaders filter limit
		int maxWidth = ((int)(maxSamples-1)/2);
		if(filterWidth > maxWidth)
			filterWidth = maxWidth;
	
		// Discrete gaussian distribution
		sampleCount = filterWidth * 2 + 1;
		for (int i = 0; i < sampleCount; i++)
			weights[i] = 0;

		// Filter out the unimportant samples
		int k = 0;
		for (int i = 0; i < sampleCount; i++) 
		{
			float weight = ComputeGaussianSample(((float)i) - filterWidth,sigma);
			if (weight < 0.000125f)
				continue;
			weights[k] = weight;
			k++;
		}

		// Normalization
		float weightSum = 0;
		for (int i = 0; i < k; i++)
			weightSum += weights[i];

		// After this step the kept weights add up to intensity.
		for (int i = 0; i < k; i++)
		{
			weights[i] /= weightSum;
			weights[i] *= intensity;
		
		}
	
		sampleCount = k;
	}
	
	//
	// 4 Bilinear Samples
	//
	public static int ComputeBilinearBloomSamples (float sigma, float intensity, Vector4[] weights, Vector4[] horizontal, Vector4[] vertical, uint maxSamples, uint textureWidth, uint textureHeight)
	{
		int ksize = 0;
		int filterWidth = 0;
		
		Array.Clear(mComputeBilinearBloomSamplesWeights, 0, mComputeBilinearBloomSamplesWeights.Length);
		// Passes maxSamples * 2 as the tap limit, because each bilinear fetch covers two taps.
		ComputeGaussianWeights (mComputeBilinearBloomSamplesWeights, mComputeBilinearBloomSamplesWeights.Length, sigma, intensity, maxSamples*2, out filterWidth, out ksize);
		
		if (ksize <= 0)
			return 0;
		
		// Pairs taps 0 and 1, then 2 and 3, and so on. For 11 taps this gives 6 fetches, and the
		// last one has g2 = 0.
		int bilinearCount = (int)Mathf.Ceil(ksize/2.0f);
		
		if(bilinearCount < 0)
			bilinearCount = 0;
		
		for (int i = 0; i < bilinearCount; i++) 
		{
			float g1 = mComputeBilinearBloomSamplesWeights[i*2];
			float g2;
			if (i*2+1 > ksize-1)
				g2 = 0;
			else
				g2 = mComputeBilinearBloomSamplesWeights[i*2+1];
			float totalW = g1 + g2;
			weights[i].x = totalW;
			
			// p is how far toward the second texel to sample. For g1 = 0.3 and g2 = 0.1, p is 0.25
			// and the fetch returns 0.4 in total.
			float p = g2/(g1+g2);
			
			float x_off = i*2 - filterWidth + p;
			float y_off = i*2 - filterWidth + p;
			
			// Converts the texel offsets to UV units: the horizontal offset is divided by the
			// texture width and the vertical offset by the texture height.
			y_off = y_off / textureWidth;
			x_off = x_off / textureHeight;
			
			horizontal[i].x = y_off;
			horizontal[i].y = 0;
			vertical[i].x = 0;
			vertical[i].y = x_off;
			
		}
		return bilinearCount;
	}
}
