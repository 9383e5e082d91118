/*
 * Maps a biome name to a fixed pair of lore texts, and the thai flag picks the first text of each
 * pair.
 */
namespace MixKickingFightingStyle
{
    internal static class BootLore
    {
        /// <summary>
        /// Names are matched exactly and are case-sensitive. Any other name, including null, gets
        /// the default line in the language the flag selects.
        /// </summary>
        internal static string Get(string biome, bool thai)
        {
            // Each case returns at once, so no case falls through to another. Adding a biome means
            // adding a case with both texts.
            switch (biome)
            {
                case "Meadows": return thai
                    ? "หนังที่ผ่านน้ำค้างถูกพันทับด้วยผ้าจากเรือนหลังแรก ผู้ตายผู้หนึ่งฝากรอยเท้าไว้บนทุ่ง แล้วออกเดินตามเสียงกาของบิดาแห่งสรรพสิ่ง"
                    : "Dew-darkened hide binds cloth from a warrior's first shelter. The fallen leave their prints upon the meadow and follow the Allfather's ravens.";
                case "BlackForest": return thai
                    ? "ทองสัมฤทธิ์หม่นโอบหนังโทรลล์ที่ยังมีกลิ่นสน ว่ากันว่าผู้สวมได้ยินรากไม้คราง ก่อนเงาใต้พุ่มจะรู้ตัวว่ามีแขก"
                    : "Dull bronze clasps troll hide that still smells of pine. Root and stone groan beneath these soles before the forest knows a stranger has come.";
                case "Ocean": return thai
                    ? "เกล็ดจากท้องทะเลถูกเย็บติดหนังชุ่มเกลือ เชือกทุกปมผูกไว้เพื่อผู้ที่ไม่กลับขึ้นเรือ แต่รองเท้าคู่นี้ยังรอฝั่งถัดไป"
                    : "Salt stiffens the hide beneath a serpent's scales. Each knot remembers a sailor who never returned, yet these soles still seek another shore.";
                case "Swamp": return thai
                    ? "รากไม้เก่ารัดเหล็กที่ขุดขึ้นจากโคลนดำ กลิ่นหนองไม่เคยจาง ผู้สวมจึงเลิกนับคืน และนับเพียงรอยเท้าที่พ้นน้ำ"
                    : "Ancient roots bind iron hauled from black mud. The swamp never leaves the leather. Its wearer counts no nights, only the steps that rise above the water.";
                case "Mountain": return thai
                    ? "เงินเย็นจัดซ่อนอยู่ใต้หนังหมาป่า เขี้ยวที่ข้อเท้าเคยเป็นของเจ้าถิ่น บนสันเขาที่ลมกลืนทุกคำ มีเพียงเสียงหิมะแตกใต้ฝ่าเท้า"
                    : "Cold silver sleeps beneath wolf hide. The fangs at the ankle once belonged to the mountain's master. Where the wind devours all speech, only crushed snow answers.";
                case "Plains": return thai
                    ? "หนังล็อกซ์หนาหนักถูกตรึงด้วยโลหะดำ เข็มแหลมเป็นของฝากจากทุ่งสีทอง ที่นี่ไม่มีผู้ใดเหยียบหญ้าสูงโดยไร้ผู้เฝ้ามอง"
                    : "Black metal pins thick lox hide. Needles taken from the golden grass line its seams. No warrior crosses these plains unseen.";
                case "Mistlands": return thai
                    ? "กระดองแตกร้าวกับไหมซีคเกอร์ปิดทับรอยเย็บเก่า ช่างตีเหล็กใต้รากอิกดราซิลสร้างมันให้ผู้ที่ต้องเดินต่อ แม้มองไม่เห็นพื้นตรงหน้า"
                    : "Broken carapace and seeker silk cover older seams. Beneath Yggdrasil's roots, a smith shaped them for those who must keep walking when the path disappears.";
                case "Ashlands": return thai
                    ? "หนังอัสก์ไหม้เกรียมถูกหมุดเฟลมเมทัลตรึงไว้ หัวใจมอร์เกนถูกใช้ในพิธีตีเหล็ก ช่างไม่กล่าวถึงสิ่งที่เห็นในไฟ และไม่มีผู้ใดถามซ้ำ"
                    : "Flametal rivets hold charred ask hide. A morgen heart fed the smith's rite. The smith never spoke of what looked back from the fire, and no one asked twice.";
                case "DeepNorth": return thai
                    ? "ทองหม่นฝังในไม้ที่หนาวจนแตกร้าว แกนเย็นถูกปิดผนึกไว้ใต้หนัง สำหรับผู้ถูกเนรเทศที่เดินเลยแสงสุดท้าย คำสาบานยังหนักกว่าหิมะ"
                    : "Dull gold rests in wood split by bitter cold. A frozen core lies sealed beneath the hide. Beyond the last light, an exile's oath weighs more than snow.";
                // This default line also covers any biome name that has no case above.
                default: return thai ? "รอยเท้าของผู้ตายในดินแดนที่สิบ" : "The footsteps of the fallen in the tenth world.";
            }
        }
    }
}
