namespace ZalroTra.GuiTest.Model.Machine {
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Fine.ini 파일을 로드/업데이트합니다.
    /// </summary>
    internal class ProductFenvaTo {
        /// <summary>사용자 앱 데이터 폴더 아래 제품/버전 폴더에 있는 Fine.ini 파일의 풀 경로를 구합니다.</summary>
        public string FileName { get; }

        /// <summary>Fine.ini 로드 성공 여부를 구해옵니다.</summary>
        public bool Loaded { get; private set; }

        /// <summary>생성자를 통해서 ProductFenvaTo의 UserLang를 전달받아 이 개체의 값으로 반환합니다.</summary>
        public string UserLang { get; set; }

        /// <summary>생성자를 통해서 ProductFenvaTo의 UserCountry를 전달받아 이 개체의 값으로 반환합니다.</summary>
        public string UserCountry { get; set; }

        /// <summary>
        /// Fine.ini로부터 로드한, [Project] 섹션의 AppLang의 값입니다.
        /// 유효한 값이 아닌 경우 null을 반환합니다.
        /// </summary>
        public string OldIniLang { get; private set; }

        /// <summary>
        /// Fine.ini로부터 로드한, [Project] 섹션의 Country의 값입니다.
        /// 유효한 값이 아인 경우 null을 반환합니다.
        /// </summary>
        public string OldIniCountry { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductFenvaTo"/> class.
        /// </summary>
        /// <param name="product">Product Name</param>
        /// <param name="version">Product Version (Only Unsigned Integer is allowed.)</param>
        /// <param name="userLang">User Lang</param>
        /// <param name="userCountry">User Country</param>
        public ProductFenvaTo(string product, int version, string userLang, string userCountry) {
            // The version is written as its decimal digits, so each version gets its own folder
            // and file.
            this.FileName = Path.Combine(MachineInfo.Instance.UserFineUserAppDataFolder, product, version.ToString(), "Fine.ini");
            
            this.UserLang = userLang;
            this.UserCountry = userCountry;

            // Stored values override the constructor arguments only when the file was read and the
            // value passed the length check; otherwise the passed-in values stay.
            if (this.LoadCurrentSettings()) {
                this.Loaded = true;
                if (this.OldIniLang != null) this.UserLang = this.OldIniLang;
                if (this.OldIniCountry != null) this.UserCountry = this.OldIniCountry;
            } else {
                this.Loaded = false;
            }
        }

        private bool LoadCurrentSettings() {
            this.OldIniCountry = null;
            this.OldIniLang = null;

            try {
                string[] lines;
                // A missing file or folder throws here and the load reports false, leaving both
                // stored values null.
                lines = File.ReadAllLines(this.FileName); // 이곳에서 예외 처리됨

                string currentSection = null;
                bool isProjectSection = false;
                foreach (string line in lines) {
                    var tline = line.Trim();
                    if (string.IsNullOrEmpty(tline)) continue;

                    if (tline.StartsWith("[", System.StringComparison.Ordinal)) {
                        // A header without ']' makes IndexOf return -1 and Substring throw; the
                        // outer catch then treats the whole load as failed.
                        currentSection = tline.Substring(1, tline.IndexOf(']') - 1);
                        isProjectSection = string.Equals(currentSection, "Project", System.StringComparison.OrdinalIgnoreCase);
                    }
                    else {
                        if (isProjectSection) {
                            if (tline.StartsWith("AppLang=", System.StringComparison.OrdinalIgnoreCase)) {
                                var value = tline.Substring(tline.IndexOf('=') + 1);
                                // Only a two-character value counts as a valid language; anything
                                // else leaves OldIniLang null so the caller's value is kept.
                                if (value.Length == 2) {
                                    this.OldIniLang = value;
                                }
                            }
                            else if (tline.StartsWith("Country=", System.StringComparison.OrdinalIgnoreCase)) {
                                var value = tline.Substring(tline.IndexOf('=') + 1);
                                // Only a three-character value counts as a valid country, e.g.
                                // "Country=KOR" is accepted while "Country=KR" is ignored.
                                if (value.Length == 3) {
                                    this.OldIniCountry = value;
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// <see cref="ProductFenvaTo"/>의 내용을 <see cref="FileName"/>에 저장합니다.
        /// </summary>
        /// <returns><see langword="true"/> 입출력 파일이 성공했을 때; 아니면 <see langword="false"/>.</returns>
        public bool UpdateFile() {
            string[] lines;
            var newSectionLines = new string[] {
                "[Project]",
                "AppLang=" + UserLang,
                "Country=" + UserCountry
            };

            try {
                lines = File.ReadAllLines(this.FileName);

                string currentSection = null;
                bool isProjectSection = false;
                bool wasProjectSectionAppLangModified = false;
                bool wasProjectSectionCountryModified = false;
                int projectSectionIndex = -1;
                for (int i = 0; i < lines.Length; i++) {
                    var tline = lines[i].Trim();
                    if (string.IsNullOrEmpty(tline)) continue;

                    if (tline.StartsWith("[", System.StringComparison.Ordinal)) {
                        // Same as the loader: a header without ']' throws here, which drops to the
                        // catch below and leaves the file as it is.
                        currentSection = tline.Substring(1, tline.IndexOf(']') - 1);
                        isProjectSection = string.Equals(currentSection, "Project", System.StringComparison.OrdinalIgnoreCase);
                        if (isProjectSection) {
                            // If several [Project] headers exist, the last one wins for inserting
                            // missing keys, though keys under every one of them are rewritten.
                            projectSectionIndex = i;
                        }
                    }
                    else {
                        if (isProjectSection) {
                            if (tline.StartsWith("AppLang=", System.StringComparison.OrdinalIgnoreCase)) {
                                // Every matching line is overwritten, so duplicate keys in the
                                // section all receive the new value.
                                wasProjectSectionAppLangModified = true;
                                lines[i] = "AppLang=" + this.UserLang;
                            }
                            else if (tline.StartsWith("Country=", System.StringComparison.OrdinalIgnoreCase)) {
                                wasProjectSectionCountryModified = true;
                                lines[i] = "Country=" + this.UserCountry;
                            }
                        }
                    }
                }

                if (projectSectionIndex < 0) {
                    // No [Project] section at all: the new section is appended after the existing
                    // content.
                    lines = lines.Concat(newSectionLines).ToArray();
                }
                else if (!wasProjectSectionAppLangModified || !wasProjectSectionCountryModified) {
                    var newlines = lines.ToList();
                    // Inserted right after the header; if both keys are missing, Country is
                    // inserted second at the same index, so it ends up above AppLang.
                    if (!wasProjectSectionAppLangModified) newlines.Insert(projectSectionIndex + 1, newSectionLines[1]);
                    if (!wasProjectSectionCountryModified) newlines.Insert(projectSectionIndex + 1, newSectionLines[2]);
                    lines = newlines.ToArray();
                }

            }
            catch (System.Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) {
                // Only a missing file or folder starts from a fresh [Project] section.
                lines = newSectionLines;
            }
            catch {
                // Any other read or parse failure keeps the file, and its other sections, as it is.
                return false;
            }
            
            try {
                // Creates the product/version folder first so a first-time write succeeds when the
                // folder does not exist yet; existing folders are left as they are.
                Directory.CreateDirectory(Path.GetDirectoryName(this.FileName)); // for both fileNotFound and dirNotFound
                File.WriteAllLines(this.FileName, lines);
                return true;
            }
            catch {
                return false;
            }
        }
    }
}
