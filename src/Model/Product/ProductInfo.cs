/*
 * Holds a read-only description of one product: its group, ID, version, display name and
 * manifests. An optional CNV manifest determines HasCNV, and only the edition can be assigned
 * after construction.
 */
namespace ZalroTra.GuiTest.Model.Product {
    class ProductInfo {
        // ***** プロパティ

        // 製品グループ
        public ProductGroup ProductGroup { get; }
        // 製品ID
        public string ProductId { get; }
        // バージョン
        public int Version { get; }
        // 表示名
        public string DisplayName { get; }
        // CNVを含むか
        public bool HasCNV => CNVManifest != null;
        // 製品マニフェスト
        public ProductsManifestBase ProductManifest { get; }
        // CNVマニフェスト
        public ProductsManifestBase CNVManifest { get; }

        // 製品エディション (ProductEditionItemクラスは鶏と卵の関係なので、コンストラクタ引数ではなく後からセット)
        public ProductEditionItem ProductEdition { get; set; }

        // ***** コンストラクタ
        public ProductInfo(ProductGroup productGroup, string productId, int version, string displayName, ProductsManifestBase productManifest, ProductsManifestBase cNVManifest) {
            this.ProductGroup = productGroup;
            this.ProductId = productId;
            this.Version = version;
            this.DisplayName = displayName;

            this.ProductManifest = productManifest;
            // Passing null here is how a product without CNV is represented, and HasCNV then
            // returns false.
            this.CNVManifest = cNVManifest;
        }

        public override string ToString() {
            // This calls object's default, so the result is the type name rather than DisplayName.
            return base.ToString();
        }

    }
}
