/*
 * Builds the base purchase object from Java store purchase data: one constructor marks a cancelled
 * purchase that carries only product info, the other fills receipt, product info and transaction
 * id from a successful Java purchase.
 */
using UnityEngine;

using MiniJSON;

public class GooglePurchaseObject : bfgPurchaseObject
{
    public GooglePurchaseObject(bfgProductInfo failedProductInfo)
    {
        quantity = 1;
        canceled = true;

        productInfo = failedProductInfo;
    }

    public GooglePurchaseObject(AndroidJavaObject purchaseData)
    {
        var payloadObj = Json.Deserialize(purchaseData.Call<string>("getDeveloperPayload"));
        // The developer payload is JSON whose "game" field holds another JSON string; that inner
        // object's "pid" becomes the transaction id.
        var gameObj = Json.Deserialize(Json.GetValue<string>(payloadObj, "game", null));
        quantity = 1;
        success = true;
        receipt = purchaseData.Call<string>("getToken");
        productInfo = bfgPurchase.productInformation(purchaseData.Call<string>("getSku"));
        transactionId = Json.GetValue<string>(gameObj, "pid", null);
    }
}
