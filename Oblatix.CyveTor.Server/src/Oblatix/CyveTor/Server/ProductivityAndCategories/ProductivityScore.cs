/*
 * Scores productivity as productive hours squared divided by total hours, e.g. 6 and 2 give 36/8 =
 * 4.5; a zero total gives 0.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public class ProductivityScore {
    public static decimal Get(double productiveHours, double unproductiveHours) {
        return Get((decimal)productiveHours, (decimal)unproductiveHours);
    }

    public static decimal Get(decimal productiveHours, decimal unproductiveHours) {
        var totalHours = productiveHours + unproductiveHours;
        return totalHours != 0
            ? productiveHours * productiveHours / totalHours
            : 0;
    }
}
